/*
 * Implements a native to-do panel with four smart-list tiles, a grouped and scrollable task list,
 * and a quick-entry bar whose reminder time comes from the typed text or from a preset chip.
 * Reload reads the task items from NoteStore or PromoDemo, recomputes the tile counts and the
 * groups for the selected list, and clears the per-item detail cache. Painting goes into an
 * off-screen bitmap under a K-scaled transform, so layout is in DIPs, and each painter records the
 * hit rectangles that the mouse handlers later match. A check-off is held in _doneAt while its pop
 * animates, and DoneTick commits it through the home tile. CommitPendingDone also commits any held
 * check-offs when the list changes, the page is hidden or the page is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// Native to-do page. One panel, two pieces: a row of four tiles (today / planned /
/// all / pinned) whose counts are derived from the tasks, and a quick-entry bar with a
/// row of reminder-time chips that appear once you've started typing.
///
/// It works on the real persisted items; adding and checking off go through the same
/// NoteStore plumbing the home tile uses.
/// </summary>
internal sealed class NestTodoPage : Control
{
    // Geometry in DIPs.
    private const double TileH       = 60;
    /// <summary>
    /// Horizontal gap between the four smart tiles; PaintTiles takes three of these gaps out of the
    /// width.
    /// </summary>
    private const double TileGap     = 8;
    private const double HeadH       = 28;
    private const double BarH        = 44;
    private const double ChipH       = 26;
    private const double RowH        = 48;
    private const double GroupH      = 30;
    // Length of the done pop.
    private const double DoneAnimMs = 280;
    // Time to read the check before the row is committed and vanishes.
    private const double DoneHoldMs = 1200;
    /// <summary>
    /// Hero card height; ListTop's extra 97 is this 89 plus the 8 DIP gap above the card.
    /// </summary>
    private const double HeroH       = 89;

    /// <summary>
    /// Optional host painter for the page backplate; if it is null or throws, OnPaint fills with
    /// NestTokens.Panel instead.
    /// </summary>
    public Action<Graphics, Rectangle>? PaintBackground;

    private readonly TextBox _input;
    /// <summary>
    /// Periodic full Reload every 30 s, so time-based groups such as overdue and today move on
    /// without user input.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 30000 };

    private Bitmap? _buf;

    // Static, so the selected smart list is shared across instances.
    private static int _smart;                           // 0=today 1=planned 2=all 3=pinned
    /// <summary>
    /// Tile counts indexed like _smart (0 today, 1 planned, 2 all, 3 pinned); PaintHead reads the
    /// entry for the selected list.
    /// </summary>
    private readonly int[] _counts = new int[4];
    /// <summary>
    /// Ordered (heading, items) groups that PaintList draws top to bottom; Reload leaves no empty
    /// group in it.
    /// </summary>
    private readonly List<(string Title, List<TileCustomItem> Items)> _groups = new();
    // Detail flag + one-line preview per item id — both come off the parsed note.
    private readonly Dictionary<string, (bool Has, string Snip)> _detail = new();
    // id → when the done pop for THAT row began.
    private readonly Dictionary<string, long> _doneAt = new();
    /// <summary>
    /// Animation tick for pending check-offs; Toggle starts it, and DoneTick stops it once _doneAt
    /// is empty.
    /// </summary>
    private readonly System.Windows.Forms.Timer _doneT = new() { Interval = 15 };
    /// <summary>
    /// Non-pinned items completed today, shown in the today header text.
    /// </summary>
    private int _doneToday;
    /// <summary>
    /// Earliest reminder still ahead today (or under a minute past); it gets the hero card and is
    /// left out of the today group.
    /// </summary>
    private TileCustomItem? _next;

    /// <summary>
    /// Off-screen sentinel used while the mouse is outside the control, so no row or hit area reads
    /// as hovered.
    /// </summary>
    private PointF _mouse = new(-1000, -1000);
    /// <summary>
    /// Action string under the cursor from the last move; painters compare it with their own action
    /// to draw hover fills.
    /// </summary>
    private string? _hoverAct;
    // Hit areas are recorded at paint time and matched in priority order; list hits
    // are checked first while the point is inside the list.
    private readonly List<(RectangleF Rect, string Act)> _hits = new();
    /// <summary>
    /// Row hits recorded through Host.Hit; HitAt checks them only while the point is inside
    /// _listRect, so rows clipped under the bar cannot take clicks.
    /// </summary>
    private readonly List<(RectangleF Rect, string Act)> _listHits = new();
    /// <summary>
    /// List viewport in DIPs, set each paint; used for hover, hit priority and the scroll thumb.
    /// </summary>
    private RectangleF _listRect;
    /// <summary>
    /// Scroll offset in DIPs, kept between 0 and _maxScroll by PaintList and the wheel handler.
    /// </summary>
    private double _scroll;
    private double _maxScroll;

    /// <summary>
    /// Index into QuickLabels of the picked chip, or -1 for none; a picked chip keeps the chip row
    /// shown even with an empty box.
    /// </summary>
    private int _picked = -1;
    /// <summary>
    /// Absolute time computed when the chip was clicked; ParsedWhen falls back to it when the text
    /// has no time of its own.
    /// </summary>
    private DateTime? _pickedWhen;
    /// <summary>
    /// Reminder preview text drawn right-aligned in the bar; empty means no preview, and
    /// LayoutInput then gives the box the full width.
    /// </summary>
    private string _preview = "";

    /// <summary>
    /// Chip labels; their order matches the cases of WhenOf (0 +20 min, 1 +1 h, 2 tonight 20:00, 3
    /// tomorrow 09:00).
    /// </summary>
    private static readonly string[] QuickLabels = { "20 分钟后", "1 小时后", "今晚 8 点", "明天 9 点" };

    /// <summary>
    /// Raised when the header link is clicked; the host decides what opens.
    /// </summary>
    public event Action? OpenTodoCenter;
    /// <summary>
    /// Win32 SendMessage import with a string lParam, used only by SetCue.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wp, string lp);

    /// <summary>
    /// Builds the borderless box, wires typing to the preview and layout, starts the 30 s refresh
    /// and subscribes to NestBoxes.Changed; Dispose removes that subscription.
    /// </summary>
    public NestTodoPage()
    {
        // Opaque and AllPaintingInWmPaint skip the background erase, which is fine because OnPaint
        // covers the whole client area from its buffer.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Opaque | ControlStyles.UserPaint, true);
        // The page itself takes no focus, so keyboard input stays in the text box.
        SetStyle(ControlStyles.Selectable, false);

        _input = new TextBox { BorderStyle = BorderStyle.None };
        _input.KeyDown += OnInputKeyDown;
        // Each keystroke re-parses the time preview and re-lays the box, because a longer preview
        // narrows it.
        _input.TextChanged += (_, _) => { RefreshPreview(); LayoutInput(); Invalidate(); };
        // The placeholder is set once the native handle exists, since SetCue needs _input.Handle.
        _input.HandleCreated += (_, _) => SetCue();
        Controls.Add(_input);

        _refresh.Tick += (_, _) => Reload();
        _refresh.Start();
        _doneT.Tick += (_, _) => DoneTick();

        NestBoxes.Changed += OnBoxesChanged;
        Reload();
    }

    // ---------------------------------------------------------------- scale

    private double K => NestWindow.DebugUiScale() ?? MonoDpi.Of(this) / 96d;

    /// <summary>
    /// Converts DIPs to device pixels by K and rounds; e.g. K = 1.5 turns 44 DIP into 66 px.
    /// </summary>
    private int Px(double dip) => (int)Math.Round(dip * K);

    /// <summary>
    /// Client size expressed in DIPs; all paint and hit geometry uses these values, not pixels.
    /// </summary>
    private double W => ClientSize.Width / K;
    private double H => ClientSize.Height / K;

    /// <summary>
    /// Ink palette chosen from the current dark-mode token, read again each time it is used.
    /// </summary>
    private static TodoInk Ink => TodoCenterWindow.InkFor(NestTokens.Dark);
    private static Color Yellow => TodoCenterWindow.SmartYellow;
    private static Color InkDark => Color.FromArgb(29, 29, 31);

    // ---------------------------------------------------------------- data

    /// <summary>When an item acts, for the counts. Remind first, then due.</summary>
    private static DateTime? DayOf(TileCustomItem i)
    {
        // The reminder takes precedence over the due date: an item due today with a reminder
        // tomorrow counts as tomorrow. Null means undated.
        var t = i.ReminderTime ?? i.DueDate;
        return t?.Date;
    }

    /// <summary>Checked off today — feeds 今天 · 完成 N 项.</summary>
    private static bool DoneToday(TileCustomItem i) =>
        i.IsCompleted && i.CompletedAt != null &&
        i.CompletedAt.Value.ToLocalTime().Date == DateTime.Today;

    /// <summary>
    /// Looks up one weekday character by DayOfWeek, which counts from Sunday = 0.
    /// </summary>
    private static string Wd(DateTime d) => "日一二三四五六"[(int)d.DayOfWeek].ToString();

    // Ascending by reminder (or due) time, undated last, then by creation.
    private static List<TileCustomItem> Sorted(IEnumerable<TileCustomItem> l) =>
        l.OrderBy(i => i.ReminderTime ?? i.DueDate ?? DateTime.MaxValue).ThenBy(i => i.CreatedAt).ToList();

    /// <summary>
    /// Rebuilds the tile counts and the grouped list for the selected smart list.
    /// </summary>
    public void Reload()
    {
        // Any failure is logged and leaves whatever groups were built so far; the box is still
        // laid out and the page repainted.
        try
        {
            ApplyFont();
            _detail.Clear();
            _groups.Clear();
            _next = null;

            // PromoDemo items replace the home tile's items whenever they are non-null; events are
            // filtered out so only tasks are counted.
            var src = PromoDemo.Items ?? NoteStore.HomeTile()?.Config.Items;
            var all = (src ?? new()).Where(i => !i.IsEvent()).ToList();
            var today = DateTime.Today;
            // Days until Sunday: on Wednesday (3) that is (7-3)%7 = 4, and on Sunday itself it is
            // 0, so the week ends today.
            var weekEnd = today.AddDays((7 - (int)today.DayOfWeek) % 7);   // this Sunday

            // Pinned items never enter today, planned or all; they are counted separately,
            // completed or not.
            var live = all.Where(i => !i.IsPinned).ToList();
            var active = live.Where(i => !i.IsCompleted).ToList();
            // The today count takes overdue and undated items along with today's, matching the
            // overdue and today groups of list 0.
            _counts[0] = active.Count(i => DayOf(i) is not { } d || d <= today);
            _counts[1] = active.Count(i => DayOf(i) != null);
            _counts[2] = active.Count;
            _counts[3] = all.Count(i => i.IsPinned);
            // Completed today is taken over non-pinned items only, the same set used by the
            // today-completed group.
            _doneToday = live.Count(DoneToday);

            switch (_smart)
            {
                case 0:   // 今天 — promoted item first, then overdue, today, pinned, done today
                    // A reminder that fell up to one minute ago still counts, so the hero card
                    // does not vanish the moment it becomes due.
                    var nowT = DateTime.Now;
                    _next = active.Where(i => i.ReminderTime is { } t && t >= nowT.AddMinutes(-1) && t.Date == today)
                                  .OrderBy(i => i.ReminderTime).FirstOrDefault();
                    _groups.Add(("已过期", Sorted(active.Where(i => DayOf(i) is { } d && d < today))));
                    // Undated items fall into today, and the hero item is kept out so it is not
                    // shown twice.
                    _groups.Add(("今天", Sorted(active.Where(i => (DayOf(i) ?? today) == today && i != _next))));   // 没日期的算今天，与上面的计数一致
                    // Pinned items follow their manual SortOrder, with unordered ones last, then
                    // creation time.
                    _groups.Add(("常驻", all.Where(i => i.IsPinned).OrderBy(i => i.SortOrder ?? int.MaxValue).ThenBy(i => i.CreatedAt).ToList()));
                    _groups.Add(("今天完成", Sorted(live.Where(DoneToday))));
                    break;
                case 1:   // 计划
                    var dated = active.Where(i => DayOf(i) != null).ToList();
                    _groups.Add(("已过期", Sorted(dated.Where(i => DayOf(i)!.Value < today))));
                    _groups.Add(("今天", Sorted(dated.Where(i => DayOf(i)!.Value == today))));
                    _groups.Add(("明天", Sorted(dated.Where(i => DayOf(i)!.Value == today.AddDays(1)))));
                    // This week runs from the day after tomorrow up to Sunday; on Saturday or
                    // Sunday the range is empty and later days go to the later group.
                    _groups.Add(("本周", Sorted(dated.Where(i => DayOf(i)!.Value > today.AddDays(1) && DayOf(i)!.Value <= weekEnd))));
                    _groups.Add(("以后", Sorted(dated.Where(i => DayOf(i)!.Value > weekEnd))));
                    break;
                case 2:   // 全部 — grouped by date, undated last
                    // Groups come in ascending date order, so past dates are visited first.
                    foreach (var g in active.Where(i => DayOf(i) != null)
                                            .GroupBy(i => DayOf(i)!.Value)
                                            .OrderBy(g => g.Key))
                    {
                        bool done = false;
                        // Every past date maps to the same overdue heading; later dates read like
                        // "3 月 14 日 星期五".
                        string head = g.Key < today ? "已过期" : g.Key == today ? "今天" : g.Key == today.AddDays(1) ? "明天" : $"{g.Key.Month} 月 {g.Key.Day} 日 星期{Wd(g.Key)}";
                        // A repeated heading (only the overdue one can repeat) has its items
                        // merged into the existing group rather than making a second group.
                        var existing = _groups.FindIndex(x => x.Title == head);
                        if (existing >= 0) {
                            _groups[existing].Items.AddRange(Sorted(g));
                            done = true;
                        }
                        if (!done)
                            _groups.Add((head, Sorted(g)));
                    }
                    // Undated active items go last as their own group.
                    _groups.Add(("没有日期", Sorted(active.Where(i => DayOf(i) == null))));
                    break;
                default:  // 常驻
                    // The pinned list is a single untitled group, so PaintList draws no heading
                    // for it.
                    _groups.Add(("", all.Where(i => i.IsPinned).OrderBy(i => i.SortOrder ?? int.MaxValue).ThenBy(i => i.CreatedAt).ToList()));
                    break;
            }
            // Empty groups stay out of _groups.
            _groups.RemoveAll(g => g.Items.Count == 0);
        }
        catch (Exception ex)
        {
            try { NoteStore.Log("todo nestpage reload: " + ex.Message); } catch { }
        }
        LayoutInput();
        Invalidate();
    }

    /// <summary>
    /// Focus failures are swallowed; Enter and the chips call this after changing the box.
    /// </summary>
    public void FocusInput()
    {
        try { _input.Focus(); } catch { }
    }

    /// <summary>
    /// Returns the cached detail flag and snippet for an item, asking NoteStore only on a cache
    /// miss; Reload clears the cache so edits to the note show up.
    /// </summary>
    private (bool Has, string Snip) Detail(TileCustomItem it)
    {
        if (_detail.TryGetValue(it.Id, out var d)) return d;
        // The summary is fetched only when the item has detail; otherwise an empty snippet is
        // cached.
        var has = NoteStore.HasDetail(it);
        var v = (has, has ? NoteStore.SummaryFor(it) : "");
        _detail[it.Id] = v;
        return v;
    }

    // ---------------------------------------------------------------- geometry

    private double BarY   => H - 8 - BarH;
    /// <summary>
    /// Chip row sits 8 DIP above the bar: BarY = H - 52, so ChipY = H - 86.
    /// </summary>
    private double ChipY  => BarY - 8 - ChipH;
    /// <summary>
    /// Fixed header line below the tile row, which spans y 8 to 68.
    /// </summary>
    private double HeadY  => 89.0;
    /// <summary>
    /// 89 + 28 + 8 = 125, the top of the hero card.
    /// </summary>
    private double HeroY  => HeadY + HeadH + 8;
    /// <summary>
    /// Without the hero card the list starts at 122; with it, 122 + 97 = 219, five DIP under the
    /// card's bottom at 214.
    /// </summary>
    private double ListTop => HeadY + HeadH + 5 + (_next != null && _smart == 0 ? 97 : 0);
    // The chip row only exists while entering; otherwise the list takes the space.
    private double ListBottom => (ChipsOn ? ChipY : BarY) - 13;

    /// <summary>
    /// Chips show while text is typed or a chip stays picked; ListBottom and OnPaint both depend on
    /// this.
    /// </summary>
    private bool ChipsOn => _input.TextLength > 0 || _picked >= 0;

    // ---------------------------------------------------------------- text surface

    private void ApplyFont()
    {
        // The box font is replaced only when it differs, since assigning a font makes the box lay
        // out again.
        var want = NestTokens.NestFont(13, false, NestTokens.FontK(this));
        if (!Equals(_input.Font, want)) _input.Font = want;
        _input.ForeColor = Ink.Text;
    }

    /// <summary>
    /// Places the native text box in pixels inside the painted bar, to the right of the add button
    /// and left of the preview.
    /// </summary>
    private void LayoutInput()
    {
        // Skipped while the control has no width, e.g. before its first layout.
        if (ClientSize.Width <= 0) return;
        int h = _input.PreferredHeight;
        // Preview width plus 12 DIP of padding; zero when there is no preview.
        double previewW = _preview.Length > 0 ? MeasurePreviewDip() + 12 : 0;
        // The box starts one bar-height (44 DIP) in, clear of the 22 DIP add button drawn at x 12.
        int x = Px(BarH);
        // Hard right edge: the preview is right-aligned in the bar, so the box stops short of it.
        int w = Px(W - 12 - previewW) - x;
        // Vertically centred on the bar's middle line (BarY + 22) and kept at least 40 DIP wide
        // even if the preview would leave less.
        _input.SetBounds(x, Px(BarY + 22) - h / 2, Math.Max(Px(40), w), h);
    }

    private double MeasurePreviewDip()
    {
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        var sz = g.MeasureString(_preview, GeniusDesktopWidget.TodoFont(12));
        return sz.Width;
    }

    // ---------------------------------------------------------------- paint

    protected override void OnPaint(PaintEventArgs e)
    {
        // Guards against zero sizes, which Bitmap would reject while the control is minimised or
        // collapsed.
        int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
        // The back buffer is reused across paints and rebuilt only on a size change.
        if (_buf == null || _buf.Width != w || _buf.Height != h)
        {
            _buf?.Dispose();
            _buf = new Bitmap(w, h);
            // The buffer resolution is fixed; all scaling comes from the K transform applied
            // below.
            _buf.SetResolution(96f, 96f);
        }

        var ink = Ink;
        using (var g = Graphics.FromImage(_buf))
        {
            // The shared page backplate when the host provides one.
            try
            {
                // Falls back to a plain panel fill when there is no host painter or it throws.
                if (PaintBackground != null) PaintBackground(g, ClientRectangle);
                else g.Clear(NestTokens.Panel);
            }
            catch { g.Clear(NestTokens.Panel); }
            // Clip and transform are reset because the host painter may have left its own.
            g.ResetClip();
            g.ResetTransform();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // From here on everything is drawn in DIPs; e.g. at K = 2 a 44 DIP bar covers 88 px.
            g.ScaleTransform((float)K, (float)K);

            // Hits are rebuilt on every paint, so click and hover always use the last painted
            // layout.
            _hits.Clear();
            _listHits.Clear();

            // Each section is its own safety net: a throw in one must not blank the page.
            try { PaintTiles(g, ink); } catch { }
            try { PaintHead(g, ink); } catch { }
            if (_next != null && _smart == 0) try { PaintHero(g, ink, _next); } catch { }
            try { PaintList(g, ink); } catch { }
            try { PaintBar(g, ink); } catch { }
            // Painted last, so the chips sit over any list rows beneath them.
            if (ChipsOn) try { PaintChips(g, ink); } catch { }
        }
        // Runs after every section is drawn, so the sampled colour is the finished frame under the
        // box.
        SyncInputBack();
        // The frame is copied in one step, which avoids flicker from drawing sections straight to
        // the screen.
        e.Graphics.DrawImageUnscaled(_buf, 0, 0);
    }

    /// <summary>Four tiles across the full width: 今天, 计划, 全部, 常驻.
    /// Counts match the list filter.</summary>
    private void PaintTiles(Graphics g, TodoInk ink)
    {
        // Titles in tile order, which matches the _smart and _counts indexes.
        string[] titles = { "今天", "计划", "全部", "常驻" };
        // Three 8 DIP gaps are removed before dividing; at W = 400 each tile is 94 DIP and the
        // last one ends at exactly 400.
        double tw = (W - 24) / 4;
        for (int i = 0; i < 4; i++)
        {
            double x = i * (tw + TileGap);
            double y = 8;
            bool sel = _smart == i;
            bool hov = !sel && _hoverAct == $"smart:{i}";
            // A selected tile is yellow and not hovered; others show a hover fill when the cursor
            // is over them.
            var bg = sel ? Yellow : (hov ? ink.FillHov : ink.Fill);
            var fg = sel ? InkDark : ink.Text;
            using (var pr = GeniusDesktopWidget.RoundRect(x, y, tw, TileH, 14))
            using (var b = new SolidBrush(bg)) g.FillPath(b, pr);
            using (var dot = new SolidBrush(sel ? InkDark : TodoCenterWindow.TileBadge[i]))
                g.FillEllipse(dot, (float)x + 11, (float)y + 10, 24, 24);
            // The glyph is white except on the unselected first tile, which uses dark ink over its
            // badge colour.
            var gly = (sel || i != 0) ? Color.White : InkDark;
            TodoCenterWindow.DrawTileGlyph(g, i, x + 11 + 12, y + 10 + 12, gly);
            // The count is right-aligned in the area beside the badge dot.
            GeniusDesktopWidget.TodoText(g, _counts[i].ToString(), GeniusDesktopWidget.TodoFont(21, FontStyle.Bold, true), fg, x + 38, y + 7, tw - 38 - 11, 30.0, StringAlignment.Far);
            GeniusDesktopWidget.TodoText(g, titles[i], GeniusDesktopWidget.TodoFont(12.5f), sel ? InkDark : ink.Sec, x + 12, y + TileH - 9 - 17, tw - 24, 17);
            // Each tile records a "smart:i" hit; OnMouseDown parses i to switch lists.
            _hits.Add((new RectangleF((float)x, (float)y, (float)tw, (float)TileH), $"smart:{i}"));
        }
    }

    /// <summary>
    /// Page title for the selected list; PaintList compares group headings against it.
    /// </summary>
    private string Title => _smart switch
    {
        0 => "今天", 1 => "计划", 2 => "全部", _ => "常驻",
    };

    private void PaintHead(Graphics g, TodoInk ink)
    {
        double y = HeadY;
        var f = GeniusDesktopWidget.TodoFont(17, FontStyle.Bold);
        // The title is measured so the subtitle can start just after it.
        double hw = g.MeasureString(Title, f).Width + 4;
        GeniusDesktopWidget.TodoText(g, Title, f, ink.Text, 0, y, hw + 6, HeadH);
        // Picks the count shown for the selected list; each branch reads the _counts index equal
        // to _smart.
        int n = _smart == 3 ? _counts[3] : _smart == 0 ? _counts[0] : _smart == 1 ? _counts[1] : _counts[2];
        // Nothing left: list 0 shows an all-done line when something was finished today, other
        // lists show nothing; the pinned list says "in total" and the others say "remaining".
        var sub = n == 0 ? (_smart == 0 && _doneToday > 0 ? $"都做完了 · 今天完成 {_doneToday} 项" : "") : (_smart == 3 ? $"共 {n} 项" : $"还有 {n} 项");
        // When today still has items, the done count is appended after the remaining count.
        if (_smart == 0 && n > 0 && _doneToday > 0) sub += $" · 完成 {_doneToday}";
        GeniusDesktopWidget.TodoText(g, sub, GeniusDesktopWidget.TodoFont(12.5f), ink.Sec, hw + 10, y + 2, W / 2, HeadH);
        var actions = "待办中心 ›";
        var af = GeniusDesktopWidget.TodoFont(12.5f);
        double aw = g.MeasureString(actions, af).Width + 6;
        bool hovA = _hoverAct == "center";
        // Yellow link, normal text colour on hover.
        var linkC = NestTokens.Dark ? Yellow
            : System.Drawing.Color.FromArgb(200, 138, 0);
        GeniusDesktopWidget.TodoText(g, actions, af, hovA ? ink.Text : linkC, W - aw, y + 2, aw, HeadH, StringAlignment.Far);
        // The hit rectangle extends 6 DIP left of the text so the link is easier to hit.
        _hits.Add((new RectangleF((float)(W - aw - 6), (float)y, (float)aw + 6, 28), "center"));
    }

    // Card for the next reminder today: countdown, title, time and a progress bar.
    private void PaintHero(Graphics g, TodoInk ink, TileCustomItem it)
    {
        // The hero card sits between the header and the list; its height and ListTop's 97 DIP
        // offset must stay in step.
        double y = HeroY;
        bool hov = _hoverAct == $"todo_edit:{it.Id}";
        using (var outer = GeniusDesktopWidget.RoundRect(0, y, W, HeroH, 14))
        using (var br = new SolidBrush(hov ? ink.FillHov : ink.Fill))
            g.FillPath(br, outer);

        var now = DateTime.Now;
        // A null reminder is read as now, which shows as "right now" with a full bar.
        var remind = it.ReminderTime ?? now;
        var diff = remind - now;
        // Under a minute (including slightly past) shows "now"; 90.5 min gives "1 小时 30 分钟"; 12.2
        // min rounds up to 13 minutes.
        var remain = diff.TotalMinutes < 1 ? "就是现在"
            : diff.TotalHours >= 1         ? $"还有 {(int)diff.TotalHours} 小时 {diff.Minutes} 分钟"
                                           : $"还有 {(int)Math.Ceiling(diff.TotalMinutes)} 分钟";

        // eyebrow dot + 「下一件」 + 剩余
        using (var b = new SolidBrush(TodoCenterWindow.TileBadge[0])) g.FillEllipse(b, 14, (float)y + 17, 7, 7);
        GeniusDesktopWidget.TodoText(g, "下一件 · " + remain, GeniusDesktopWidget.TodoFont(12), ink.Sec, 14 + 13, y + 10, W - 40, 20);
        GeniusDesktopWidget.TodoText(g, ZenithGlassRenderer.SanitizeGdiString(it.Title), GeniusDesktopWidget.TodoFont(19, FontStyle.Bold), ink.Text, 14 - 1, y + 30, W - 26.0, 28.0);
        GeniusDesktopWidget.TodoText(g, "⏰ " + remind.ToString("HH:mm"), GeniusDesktopWidget.TodoFont(12), ink.Sec, 14 - 1, y + 58, 120, 18);

        // Progress runs from creation to reminder, but an item created on an earlier day or with a
        // future timestamp starts at today's midnight.
        var created = it.CreatedAt.ToLocalTime();
        if (created.Date != now.Date || created > now) created = now.Date;
        // Span is at least one minute to avoid dividing by zero; created 08:00, reminder 10:00,
        // now 09:00 gives 60/120 = 0.5.
        double span = Math.Max(1, (remind - created).TotalMinutes);
        double frac = Math.Clamp((now - created).TotalMinutes / span, 0, 1);
        // The track runs from x 130, to the right of the time label, to 13 DIP from the edge.
        double bx = 130, bw = (W - 13) - bx, by = y + 66;
        using (var tr = GeniusDesktopWidget.RoundRect(bx, by, bw, 3, 1))
        using (var br = new SolidBrush(ink.Line)) g.FillPath(br, tr);
        // The fill is skipped below 1% and kept at least 3 DIP wide so it stays round.
        if (frac > 0.01)
            using (var fr = GeniusDesktopWidget.RoundRect(bx, by, Math.Max(3, bw * frac), 3, 1))
            using (var fb = new SolidBrush(TodoCenterWindow.TileBadge[0])) g.FillPath(fb, fr);
        // Clicking anywhere on the card opens the item like a row's edit action.
        _hits.Add((new RectangleF(0, (float)y, (float)W, 89), $"todo_edit:{it.Id}"));
    }

    // ---------------------------------------------------------------- list

    // The row host: hover, hit recording, detail and done animation for the shared row painter.
    private TodoRowHost Host => new()
    {
        Hover     = (x, y, w, h) => _listRect.Contains(_mouse)
            && new RectangleF((float)x, (float)y, (float)w, (float)h).Contains(_mouse),
        Hit       = (x, y, w, h, a) => _listHits.Add((new RectangleF((float)x, (float)y, (float)w, (float)h), a)),
        HoverAlpha = _ => 0,
        Detail    = Detail,
        RowRect   = (_, _, _, _, _) => { },
        DoneAnim  = DoneProgress,
    };

    /// <summary>
    /// Lays out the groups under the scroll offset, draws only the rows in view inside a clip, then
    /// adds the scroll thumb and a top divider.
    /// </summary>
    private void PaintList(Graphics g, TodoInk ink)
    {
        // Height is floored at 0 when the window is too short for any list space.
        _listRect = new RectangleF(0, (float)ListTop, (float)W, (float)Math.Max(0, ListBottom - ListTop));

        double total = 0;
        // Headings are shown when there are several groups, or one titled group whose title
        // differs from the page title; the pinned list's untitled group has none.
        bool many = _groups.Count > 1 || (_groups.Count == 1 && _groups[0].Title.Length > 0 && _groups[0].Title != Title);
        // Total height: groups of 3 and 2 items with headings give (30+144+6)+(30+96+6) = 312 DIP.
        foreach (var (_, items) in _groups)
            total += (many ? GroupH : 0) + items.Count * RowH + (many ? 6 : 0);
        _maxScroll = Math.Max(0, total - _listRect.Height);
        // Clamping again here keeps the offset valid after a reload shrinks the list.
        _scroll = Math.Clamp(_scroll, 0, _maxScroll);

        // Empty list: a line and a hint inside the list slot.
        if (_groups.Count == 0)
        {
            // The empty message depends on the selected list; the second line points to the entry
            // bar.
            string blank = _smart switch { 0 => "今天没有安排", 1 => "没有带日期的待办", 3 => "还没有常驻的待办", _ => "没有待办" };
            GeniusDesktopWidget.TodoText(g, blank, GeniusDesktopWidget.TodoFont(14), ink.Ter, 0, _listRect.Y + _listRect.Height / 2 - 24, W, 22, StringAlignment.Center);
            GeniusDesktopWidget.TodoText(g, "在下面写一条，回车就好", GeniusDesktopWidget.TodoFont(12), ink.Ter, 0, _listRect.Y + _listRect.Height / 2, W, 18, StringAlignment.Center);
            return;
        }

        // State is saved so the list clip does not reach the bar and chips painted next.
        var state = g.Save();
        g.SetClip(_listRect);
        // Host builds a new delegate set on each access, so it is taken once per paint.
        var host = Host;
        var now = DateTime.Now;

        double y = ListTop - _scroll;
        foreach (var (title, items) in _groups)
        {
            if (many)
            {
                // The first group's heading is not drawn when it repeats the page title, but its
                // 30 DIP slot is still taken so the height total stays right.
                if (title != Title || items != _groups[0].Items)
                {
                    // Headings draw when any part of them falls between the list's top and bottom
                    // edges.
                    if (y + GroupH > ListTop - GroupH && y < ListBottom)
                    {
                        var c = title == "已过期" ? ink.Overdue : ink.Sec;
                        GeniusDesktopWidget.TodoText(g, title, GeniusDesktopWidget.TodoFont(12.5f, FontStyle.Bold), c, 8, y + 6, W / 2, 24);
                        GeniusDesktopWidget.TodoText(g, items.Count.ToString(), GeniusDesktopWidget.TodoFont(12), ink.Ter, W - 60.0 - 8, y + 6, 60.0, 24, StringAlignment.Far);
                    }
                }
                y += GroupH;
            }
            foreach (var it in items)
            {
                // Only rows overlapping the viewport are painted, which also limits which rows
                // record list hits.
                if (y + RowH > ListTop && y < ListBottom)
                    TodoRowPainter.DrawCenterRow(g, ink, host, now, it, 0, y, W, RowH);
                y += RowH;
            }
            if (many) y += 6;
        }

        // Restoring the state also removes the list clip before the overlay marks are drawn.
        g.Restore(state);

        // The thumb shows only with more than half a DIP to scroll.
        if (_maxScroll > 0.5)
        {
            // Scroll thumb.
            double th = _listRect.Height, thH = Math.Max(24, th * th / (th + _maxScroll));
            // Thumb length is proportional with a 24 DIP minimum: a 300 DIP view with 300 to
            // scroll gives 150, moving from the top to 150 DIP lower.
            double thY = _listRect.Y + (th - thH) * (_scroll / _maxScroll);
            using var sr = GeniusDesktopWidget.RoundRect(W - 3, thY, 3, thH, 2);
            using var sb = new SolidBrush(Color.FromArgb(70, ink.Ter));
            g.FillPath(sb, sr);
        }
        // The divider marks rows hidden above the list's top edge.
        if (_scroll > 0.5)
        {
            // Divider over the clipped top edge while scrolled.
            using var pen = new Pen(ink.Line, 0.5f);
            g.DrawLine(pen, 0, _listRect.Y, (float)W, _listRect.Y);
        }
    }

    // ---------------------------------------------------------------- bar + chips

    private void PaintBar(Graphics g, TodoInk ink)
    {
        // The entry bar is anchored to the bottom of the page, 8 DIP above the edge.
        double y = BarY;
        using (var path = GeniusDesktopWidget.RoundRect(0, y, W, BarH, 13))
        using (var br = new SolidBrush(BarFill(ink)))
            g.FillPath(br, path);

        // Visually center the 22 DIP add button in the 44 DIP bar.
        using (var b = new SolidBrush(Yellow)) g.FillEllipse(b, 12, (float)(y + 11), 22, 22);
        // A plus sign drawn with two 10 DIP strokes centred on the button at x 23.
        using var p = new Pen(InkDark, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        float cx = 23, cy = (float)(y + 22);   // 44/2: vertically centered within the 44px bar
        g.DrawLine(p, cx - 5, cy, cx + 5, cy);
        g.DrawLine(p, cx, cy - 5, cx, cy + 5);
        // Preview is right-aligned; LayoutInput keeps the box clear of it.
        if (_preview.Length > 0)
            GeniusDesktopWidget.TodoText(g, _preview, GeniusDesktopWidget.TodoFont(12),
                NestTokens.Dark ? Yellow
                    : System.Drawing.Color.FromArgb(200, 138, 0),
                W / 2, y, W / 2 - 12, BarH, StringAlignment.Far);
        // The first 44 DIP of the bar, round the add button, focuses the box; the rest is covered
        // by the box itself.
        _hits.Add((new RectangleF(0, (float)y, 22 + 22, (float)BarH), "focus"));
    }

    /// <summary>
    /// Translucent white over the backplate, more opaque in light mode; the chips reuse it for
    /// their idle fill.
    /// </summary>
    private static Color BarFill(TodoInk ink) =>
        NestTokens.Dark ? Color.FromArgb(26, 255, 255, 255)
                        : Color.FromArgb(150, 255, 255, 255);

    /// <summary>
    /// Chips run left to right, each as wide as its label plus 18 DIP with 6 DIP gaps, and do not
    /// wrap.
    /// </summary>
    private void PaintChips(Graphics g, TodoInk ink)
    {
        // Preset reminder times for the task being typed.
        double x = 0, y = ChipY;
        var f = GeniusDesktopWidget.TodoFont(12);
        for (int i = 0; i < QuickLabels.Length; i++)
        {
            double cw = g.MeasureString(QuickLabels[i], f).Width + 18;
            bool picked = _picked == i;
            bool hov = _hoverAct == $"chip:{i}";
            using (var path = GeniusDesktopWidget.RoundRect(x, y, cw, ChipH, 13))
            using (var br = new SolidBrush(picked ? Yellow : hov ? ink.FillHov : BarFill(ink)))
                g.FillPath(br, path);
            GeniusDesktopWidget.TodoText(g, QuickLabels[i], f, picked ? InkDark : ink.Sec, x, y, cw, ChipH, StringAlignment.Center);
            // Each chip records "chip:i", which ToggleChip uses to pick or unpick it.
            _hits.Add((new RectangleF((float)x, (float)y, (float)cw, 26), $"chip:{i}"));
            x += cw + 6;
        }
    }

    /// <summary>
    /// Keeps the borderless box's back colour equal to whatever it rests on, so it reads
    /// as a field floating in the window rather than a box around nothing.
    ///
    /// A TextBox draws its own back colour, so this samples the finished frame above and
    /// below the box's centre line and adopts the average colour.
    /// </summary>
    private void SyncInputBack()
    {
        // Needs the finished frame, so it does nothing before the first paint.
        if (_buf == null) return;
        try
        {
            // Running colour sums and sample count for the average.
            long r = 0, gr = 0, b = 0; int n = 0;
            // Centre row of the bar in pixels, the same line LayoutInput centres the box on.
            int row = Px(BarY + 22);
            // Eleven points across the box width, from its left edge to its right edge.
            for (int s = 0; s <= 10; s++)
            {
                int x = _input.Left + (_input.Width - 1) * s / 10;
                // Samples 6 DIP above and below the centre line, up to 22 samples in all.
                foreach (int ry in new[] { row - Px(6), row + Px(6) })
                {
                    // Points outside the buffer are skipped rather than read.
                    if (x < 0 || x >= _buf.Width || ry < 0 || ry >= _buf.Height) continue;
                    var p = _buf.GetPixel(x, ry);
                    r += p.R; gr += p.G; b += p.B; n++;
                }
            }
            // No sample lands inside the buffer, so the colour is left as it is.
            if (n == 0) return;
            var c = Color.FromArgb(255, (int)(r / n), (int)(gr / n), (int)(b / n));
            // Assigned only on change, so the box is not touched on every paint.
            if (_input.BackColor.ToArgb() != c.ToArgb()) _input.BackColor = c;
        }
        catch { }
    }

    // Animation progress 0..1 while an item has a done anim; else -1.
    private double DoneProgress(string id)
    {
        // -1 means the id has no check-off in progress.
        if (!_doneAt.TryGetValue(id, out long t0)) return -1;
        // Elapsed milliseconds divided by 280; 560 ms gives 2.0, so the value keeps growing after
        // the pop.
        return (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency / DoneAnimMs;
    }

    // ============================ actions ============================

    private void Toggle(string id)
    {
        // Looks the item up in the store by id.
        var it = NoteStore.FindItem(id);
        // Pinned rows have no checkbox, so a toggle on them does nothing.
        if (it is null || it.IsPinned) return;   // pinned rows have no checkbox
        // Second click while animating: undo the pending toggle.
        if (_doneAt.Remove(id))
        {
            // Removing the entry cancels the check-off before anything is saved.
            Invalidate();
            return;
        }
        if (!it.IsCompleted)
        {
            // The check-off is only recorded here; saving waits for DoneTick, so a second click
            // can still cancel it.
            _doneAt[id] = Stopwatch.GetTimestamp();
            if (!_doneT.Enabled) _doneT.Start();
            Invalidate();
        }
        else
        {
            // Reopen is immediate.
            var host = NoteStore.HomeTile();
            // Reopening goes through the home tile's toggle, the same path a commit uses.
            host?.GeniusToggleTodo(id);   // same checkbox path as the collapsed tile
            Reload();
        }
    }

    /// <summary>
    /// Each tick commits the check-offs whose hold has elapsed and repaints the others.
    /// </summary>
    private void DoneTick()
    {
        // Stops the timer once nothing is pending.
        if (_doneAt.Count == 0) { _doneT.Stop(); return; }
        bool fin = false;
        // A snapshot is iterated because entries are removed inside the loop.
        foreach (var kv in _doneAt.ToList())
        {
            // progress × 280 is the elapsed ms, so an entry is committed once 1480 ms have passed.
            if (DoneProgress(kv.Key) * DoneAnimMs < 1480) continue;
            _doneAt.Remove(kv.Key);
            // A failed toggle is swallowed and the entry is still dropped.
            try { NoteStore.HomeTile()?.GeniusToggleTodo(kv.Key); } catch { }
            fin = true;
        }
        // Reload only after a commit moved an item; otherwise just repaint for the animation.
        if (fin) Reload(); else Invalidate();
    }

    // Leaving the page (switching list / hiding / disposing): commit the pending
    // check-offs now so none of them is lost.
    private void CommitPendingDone()
    {
        // Every held check-off is saved immediately, whatever its elapsed time.
        foreach (var id in _doneAt.Keys.ToList())
        {
            _doneAt.Remove(id);
            try { NoteStore.HomeTile()?.GeniusToggleTodo(id); } catch { }
        }
        // Nothing is left pending, so the timer stops.
        _doneT.Stop();
    }

    // Hit areas are recorded in DIPs, so mouse positions are converted back from the K scale.
    private PointF ToDip(Point p) => new((float)(p.X / K), (float)(p.Y / K));

    /// <summary>List hits win first when the point is inside the list; everything else uses the generic reverse scan.</summary>
    private string? HitAt(PointF d)
    {
        // List hits are checked first but only inside the list, since hits outside it belong to
        // rows clipped away.
        if (_listRect.Contains(d))
            for (int i = _listHits.Count - 1; i >= 0; i--)
                if (_listHits[i].Rect.Contains(d)) return _listHits[i].Act;
        // Scans newest first, so an area painted later, such as a chip over the list, wins.
        for (int i = _hits.Count - 1; i >= 0; i--)
            if (_hits[i].Rect.Contains(d)) return _hits[i].Act;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Stores the mouse in DIPs, the units the hit rectangles and Host.Hover use.
        _mouse = ToDip(e.Location);
        var act = HitAt(_mouse);
        bool inList = _listRect.Contains(_mouse);
        Cursor = act != null ? Cursors.Hand : Cursors.Default;
        // Inside the list every move repaints, because row hover is tested against the raw
        // position, not the action string.
        if (act != _hoverAct || inList)   // list rows hover even without a hit under the cursor
        {
            _hoverAct = act;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Back to the off-screen sentinel so no row keeps its hover.
        _mouse = new PointF(-1000, -1000);
        _hoverAct = null;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicks outside every recorded area do nothing.
        var act = HitAt(ToDip(e.Location));
        if (act == null) return;
        var colon = act.IndexOf(':');
        var key = colon < 0 ? act : act[..colon];
        var id = colon < 0 ? "" : act[(colon + 1)..];
        // Any failure in a handler, such as int.Parse on a bad id, is logged with the action.
        try
        {
            // Right-click on an item row = the same postpone menu the collapsed tile offers.
            if (e.Button == MouseButtons.Right)
            {
                if (key.StartsWith("todo_", StringComparison.Ordinal)) Postpone(id);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            switch (key)
            {
                // Switching lists first saves held check-offs, since their rows may not be in the
                // new list, then resets the scroll.
                case "smart":    var v = int.Parse(id); if (v != _smart) { CommitPendingDone(); _smart = v; _scroll = 0; Reload(); } break;
                case "center":   OpenTodoCenter?.Invoke(); break;
                case "focus":    FocusInput(); break;
                case "chip":     ToggleChip(int.Parse(id)); break;
                case "todo_toggle": Toggle(id); break;
                // Both the hero card and rows open the item with this id.
                case "todo_edit":   IslandTodo.Open(id); break;
                case "todo_postpone": Postpone(id); break;
                case "todo_pencil":  // row pencil → item editor
                    var it = NoteStore.FindItem(id);
                    // Opens the full editor for the item in its owning tile; a missing item does
                    // nothing.
                    if (it is not null) NoteWindows.OpenEditor(it, NoteStore.TileOf(it), false, null, false, null, true, false, null, null, null);
                    break;
            }
        }
        catch (Exception ex) { try { NoteStore.Log($"todo nestpage click {act}: {ex.Message}"); } catch { } }
    }

    /// <summary>
    /// Shows the shared postpone menu at the screen cursor; its callback reloads unless the page is
    /// gone.
    /// </summary>
    private void Postpone(string id)
    {
        var it = NoteStore.FindItem(id); if (it == null) return;
        var z = Control.MousePosition;
        GeniusMenuWindow.ShowAt(null, GeniusWidgetManager.PostponeItems(it, () => { if (!IsDisposed) Reload(); }), z.X, z.Y);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel input is ignored when everything fits.
        if (_maxScroll <= 0) return;
        // One notch (delta 120) scrolls one row, 48 DIP; scrolling down gives a negative delta and
        // moves the offset forward.
        _scroll = Math.Clamp(_scroll - e.Delta / 120d * RowH, 0, _maxScroll);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The box is pixel-placed, so a resize must move it.
        LayoutInput();
        Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Hidden mid-animation: commit the pending check-offs.
        if (!Visible) { CommitPendingDone(); return; }
        // Shown again: reload so counts and groups match the store.
        Reload();
    }

    private void ToggleChip(int i)
    {
        // Clicking the picked chip clears it; any other chip fixes its time as of the click.
        if (_picked == i) { _picked = -1; _pickedWhen = null; }
        else { _picked = i; _pickedWhen = WhenOf(i, DateTime.Now); }
        // Recomputes the preview, re-lays the box for its width and returns focus so typing
        // continues.
        RefreshPreview();
        LayoutInput();
        FocusInput();
        Invalidate();
    }

    /// <summary>
    /// Maps a chip to a time: "tonight 8" at 21:30 gives tomorrow 20:00 and at 15:00 today 20:00;
    /// the last chip is always tomorrow 09:00.
    /// </summary>
    private static DateTime WhenOf(int kind, DateTime now) => kind switch
    {
        0 => now.AddMinutes(20),
        1 => now.AddHours(1),
        2 => now.Hour >= 20 ? now.Date.AddDays(1).AddHours(20) : now.Date.AddHours(20),
        _ => now.Date.AddDays(1).AddHours(9),
    };

    /// <summary>
    /// Time typed in the text wins over a picked chip; when a time parses, title becomes the text
    /// left over, unless that is blank.
    /// </summary>
    private DateTime? ParsedWhen(out string title)
    {
        // Only the first line counts as the title and the time source.
        var raw = FirstLine(_input.Text);
        title = raw;
        // The parser must succeed and produce a time; otherwise the whole line stays the title.
        if (raw.Length > 0 && TodoQuickTime.Parse(raw, DateTime.Now, out var bare, out var when) && when != null)
        {
            if (!string.IsNullOrWhiteSpace(bare)) title = bare;
            return when;
        }
        // Falls back to the chip time, which may be null.
        return _pickedWhen;
    }

    private void RefreshPreview()
    {
        string p = "";
        try
        {
            // Only the time is needed here; the title is discarded.
            var w = ParsedWhen(out _);
            // No preview appears with an empty box and no chip, even if a chip time lingered.
            if (w != null && (_input.TextLength > 0 || _picked >= 0))
                p = "⏰ " + TodoTimeInput.Preview(w.Value, DateTime.Now);
        }
        catch { }
        _preview = p;
    }

    /// <summary>
    /// Takes the text up to the first CR or LF and trims it; null gives an empty string.
    /// </summary>
    private static string FirstLine(string s)
    {
        s ??= "";
        int i = s.IndexOfAny(new[] { '\r', '\n' });
        return (i >= 0 ? s[..i] : s).Trim();
    }

    // ---------------------------------------------------------------- quick entry

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter submits the draft.
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key keeps the Enter character out of the box.
            e.SuppressKeyPress = true;   // no ding, and the char doesn't reach a multiline box
            Submit();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            // Escape clears the draft and the picked chip.
            e.SuppressKeyPress = true;
            // Escape with nothing typed and no chip does nothing.
            if (_input.TextLength == 0 && _picked < 0) return;
            _input.Clear();
            _picked = -1;
            _pickedWhen = null;
            RefreshPreview();
            Invalidate();
        }
    }

    /// <summary>
    /// Adds the first line of the input as one task, with the typed or picked reminder time.
    /// </summary>
    private void Submit()
    {
        // Failures are logged and the draft stays in the box for another try.
        try
        {
            // Blank first lines are not added.
            if (FirstLine(_input.Text).Length == 0) return;
            // Title and time come from the same parse the preview shows.
            var when = ParsedWhen(out var title);
            var host = NoteStore.HomeTile();
            // Without a home tile there is nowhere to store the item, so nothing is added.
            if (host == null) return;
            // The new task gets a fresh id, UTC creation time and a fixed tag and colour; its
            // reminder is enabled only when a time was found.
            var todo = new TileCustomItem
            {
                Id = Guid.NewGuid().ToString("N"), Title = title,
                CreatedAt = DateTime.UtcNow,
                Tag = "今日要事",
                PriorityColor = "#00DCA0",
                IsPinned = _smart == 3,   // a new task added under 常驻 is pinned
                ReminderTime = when, ReminderEnabled = when != null,
            };
            // The item is added to the tile's in-memory list before being persisted.
            host.Config.Items.Add(todo);
            NoteStore.Persist(todo);
            NoteStore.Log($"todo nestpage add title={title} when={when?.ToString("yyyy-MM-dd HH:mm") ?? "-"}");
            // Clearing the box also raises TextChanged, which refreshes the preview and layout
            // again.
            _input.Clear();
            _picked = -1;
            _pickedWhen = null;
            RefreshPreview();
            // Refresh here so the list does not wait for the 30 s tick.
            Reload();
            // Focus returns to the box so several tasks can be entered in a row.
            FocusInput();
        }
        catch (Exception ex) { try { NoteStore.Log($"todo nestpage add failed: {ex.Message}"); } catch { } }
    }

    /// <summary>
    /// Sends the placeholder text to the box's native handle; any failure is swallowed.
    /// </summary>
    private void SetCue() { try { SendMessage(_input.Handle, 0x1501, 1, "新建…  可以直接写“明天 9 点 打电话”"); } catch { } }

    private void OnBoxesChanged()
    {
        // The event may come from another thread, so Reload is queued on the UI thread, and only
        // while the handle exists.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Reload)); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Check-offs still pending are saved before teardown.
            try { CommitPendingDone(); } catch { }   // page going away mid-pop must still save
            // Removing the handler keeps the static event from holding on to a disposed page.
            try { NestBoxes.Changed -= OnBoxesChanged; } catch { }
            _refresh.Dispose();
            _doneT.Dispose();
            _buf?.Dispose();
        }
        base.Dispose(disposing);
    }
}
