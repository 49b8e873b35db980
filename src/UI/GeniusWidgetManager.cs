using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

/// <summary>
/// Dispose unsubscribes from the weather service, stops the main timer, closes the taskbar monitor
/// and closes every widget window; it runs once, guarded by _disposed.
/// </summary>
internal sealed class GeniusWidgetManager : IDisposable
{
    /// <summary>
    /// Set by Initialize and cleared by Shutdown before the old manager is disposed, so code
    /// reaching Instance during disposal sees null rather than a half-torn-down manager.
    /// </summary>
    public static GeniusWidgetManager? Instance { get; private set; }

    private readonly WorkspaceManager _wm;
    /// <summary>
    /// One window per kind. HideWidget removes the entry, and IsVisible uses the presence of an
    /// entry as the on/off state for Pomodoro and Countdown, which have no saved flag.
    /// </summary>
    private readonly Dictionary<GeniusWidgetKind, GeniusDesktopWidget> _widgets = new();
    /// <summary>
    /// Main one-second timer; a WinForms timer ticks on the UI thread, so OnTick can touch the
    /// widget windows directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// MinValue makes the 30-minute comparison in OnTick pass at once, although Start also calls
    /// RefreshWeather directly, which overwrites this value.
    /// </summary>
    private DateTime _lastWeatherRefresh = DateTime.MinValue;
    /// <summary>
    /// -1 never equals DateTime.Minute, so the first tick always counts as a new minute and clears
    /// both signatures.
    /// </summary>
    private int _lastMinute = -1;
    private string _lastTodoSignature = "";
    private string _lastEventSignature = "";
    /// <summary>
    /// GeniusSkins.Version value at the last full render; -1 makes the first tick call RenderAll.
    /// </summary>
    private int _lastSkinVersion = -1;
    /// <summary>
    /// Set from the markDirty callback handed to the background weather refresh and cleared by
    /// OnTick; volatile because the two sides may run on different threads.
    /// </summary>
    private volatile bool _settingsDirty;
    private bool _disposed;
    /// <summary>
    /// Created on first use by ShowTaskbarMonitor and only hidden afterwards, so the same window is
    /// reused until Dispose.
    /// </summary>
    private TaskbarMonitorWindow? _taskbarMonitor;

    /// <summary>
    /// Non-null only while the inline new-row editor is open; always set and cleared together with
    /// _newRowWidget.
    /// </summary>
    private TodoNewRowBox? _newRowBox;
    private GeniusDesktopWidget? _newRowWidget;
    /// <summary>
    /// True when the row was opened with quiet, which skips focus grabbing and screen sampling and
    /// is what NewRowDebugActive reports.
    /// </summary>
    private bool _newRowIsDebug;
    /// <summary>
    /// Created once by StartNewRowWatch and reused for every later row; CloseNewRow only stops it.
    /// </summary>
    private System.Windows.Forms.Timer? _newRowWatch;
    /// <summary>
    /// Mouse-button state from the previous watch tick, so a press is acted on once, on its down
    /// edge, and not on every tick while held.
    /// </summary>
    private bool _newRowMouseWas;

    public nint WorkerW => _wm.WorkerWHwnd;

    /// <summary>
    /// Returns a materialised list, not a lazy query, and skips windows without a created handle,
    /// because reading Handle on such a form would create one.
    /// </summary>
    public IEnumerable<nint> Handles
        => _widgets.Values.Where(w => !w.IsDisposed && w.IsHandleCreated).Select(w => w.Handle).ToList();

    /// <summary>
    /// Creates the widget settings object in the workspace config on first access, so callers never
    /// receive null and their writes land in the config that SaveState persists.
    /// </summary>
    public GeniusWidgetSettings Settings
    {
        get
        {
            var config = _wm.Config;
            config.Widgets ??= new GeniusWidgetSettings();
            return _wm.Config.Widgets;
        }
    }

    /// <summary>
    /// Static so it can be read without a manager reference; yields "" when there is no Instance,
    /// no box, or the box is already disposed.
    /// </summary>
    internal static string NewRowTextNow => Instance?._newRowBox is { IsDisposed: false } b ? b.Text : "";
    /// <summary>
    /// A disposed box counts as closed, so a box that closed itself does not block opening a new
    /// row.
    /// </summary>
    internal bool NewRowIsOpen => _newRowBox is { IsDisposed: false };
    internal GeniusDesktopWidget? NewRowWidgetForDebug => _newRowWidget;
    internal TodoNewRowBox? NewRowBoxForDebug => _newRowBox;

    /// <summary>
    /// Only one row can be open. A second request is refused and, unless quiet, focus returns to
    /// the existing box. The widget flags are set and the widget re-rendered before its title
    /// rectangle is read, so the box is positioned from the freshly rendered state.
    /// </summary>
    internal void TodoBeginNewRow(GeniusDesktopWidget widget, bool quiet = false)
    {
        if (widget is null || widget.IsDisposed) return;
        if (NewRowIsOpen)
        {
            NoteStore.Log("todo2 newrow open refused: already open" + (quiet ? " (debug)" : ""));
            if (!quiet && _newRowBox is not null) { TodoNewRowFocus.Grab(_newRowBox); _newRowBox.FocusBox(); }
            return;
        }
        widget.NewRowOpen = true;
        widget.NewRowHint = "";
        widget.NewRowNoTime = false;
        _newRowWidget = widget;
        _newRowIsDebug = quiet;
        widget.RenderWidget();

        var screenRect = widget.NewRowTitleScreenRect();
        // In quiet mode the fixed field colour is used. Otherwise one screen pixel is sampled 4 px
        // inside the right edge at mid-height of the title rectangle; for a rectangle at (100,200)
        // sized 300x30 that is the point (396,215).
        var field = quiet ? TodoNewRowBox.FieldColor
            : TodoNewRowBox.SampleScreen(new Point(screenRect.Right - 4, screenRect.Top + screenRect.Height / 2), TodoNewRowBox.FieldColor);
        // Text is white on the dark skin and a near-black otherwise.
        var box = new TodoNewRowBox(screenRect,
            GeniusDesktopWidget.TodoFont(14f),
            GeniusSkins.BreatheDark ? Color.White : Color.FromArgb(0x1d, 0x1d, 0x1f),
            quiet, field);
        // The box raises four events: keys go to NewRowKey, edits refresh the time hint, focus
        // loss commits any non-empty text, and a paste turns up to 20 lines into items.
        // CloseNewRow closes the box, which ends these subscriptions with it.
        box.KeyPressed += NewRowKey;
        box.TextEdited += NewRowTextEdited;
        box.Lost += () => NewRowLeave("outside");
        box.Pasted += NewRowPaste;
        _newRowBox = box;
        box.Show();
        if (!quiet) TodoNewRowFocus.Grab(box);
        box.FocusBox();
        // The watch timer keeps the box aligned with the widget and closes the row on an outside
        // click. It is started before the first layout pass so it runs for as long as the row is
        // open.
        StartNewRowWatch();
        NewRowLayout();
        NoteStore.Log("todo2 newrow open" + (quiet ? " quiet" : ""));
    }

    internal void NewRowOutside(GeniusDesktopWidget w)
    {
        // Acts only when w is the widget hosting the open row, so clicks on other widgets leave
        // the row alone.
        if (ReferenceEquals(w, _newRowWidget)) NewRowLeave("outside");
    }

    /// <summary>
    /// Enter on non-empty text commits the item and keeps the box open with empty text, ready for
    /// the next item. Enter on blank text discards, Esc discards, and Tab commits and opens the
    /// editor.
    /// </summary>
    private void NewRowKey(string key)
    {
        var widget = _newRowWidget;
        var box = _newRowBox;
        if (box is null || widget is null) return;
        switch (key)
        {
            case "enter":
                if (box.Text.Trim().Length == 0) { NewRowDiscard("empty"); return; }
                NewRowCreate(box.Text, widget.NewRowNoTime);
                box.Text = "";
                widget.NewRowHint = "";
                widget.NewRowNoTime = false;
                NoteStore.Log("todo2 newrow chain");
                widget.RenderWidget();
                NewRowLayout();
                break;
            case "esc":
                NewRowDiscard("esc");
                break;
            case "tab":
                NewRowInfo();
                break;
        }
    }

    /// <summary>
    /// The row is closed before the editor opens. NewRowCreate returns null when the title is blank
    /// or there is no home tile, and in that case no editor is opened.
    /// </summary>
    internal void NewRowInfo()
    {
        var widget = _newRowWidget;
        var box = _newRowBox;
        if (box is null || widget is null) return;
        if (box.Text.Trim().Length == 0) { NewRowDiscard("empty"); return; }
        var item = NewRowCreate(box.Text, widget.NewRowNoTime);
        CloseNewRow("info");
        if (item is not null)
            NoteWindows.OpenEditor(item, NoteStore.TileOf(item));
    }

    /// <summary>
    /// Leaving with text commits it; blank text is discarded, and the discard is always logged with
    /// the reason "outside" whatever reason was passed.
    /// </summary>
    private void NewRowLeave(string reason)
    {
        var widget = _newRowWidget;
        var box = _newRowBox;
        if (box is null || widget is null) return;
        if (box.Text.Trim().Length == 0) { NewRowDiscard("outside"); return; }
        NewRowCreate(box.Text, widget.NewRowNoTime);
        CloseNewRow("leave-" + reason);
    }

    private void NewRowDiscard(string reason)
    {
        NoteStore.Log("todo2 newrow discard reason=" + reason);
        CloseNewRow("discard-" + reason);
    }

    /// <summary>
    /// Pasted text becomes separate items. CRLF and lone CR are normalised to LF, lines are
    /// trimmed, blanks are dropped and at most 20 are kept. For "a\r\n\r\n b \rc" the lines are a,
    /// b and c. Each line is parsed for a time on its own. Text already typed in the box is not
    /// committed here, and the row closes even when nothing was added.
    /// </summary>
    private void NewRowPaste(string raw)
    {
        if (_newRowBox is null || _newRowWidget is null) return;
        var lines = raw.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Take(20)
            .ToList();
        int added = 0;
        foreach (var line in lines)
        {
            if (NewRowCreate(line, false) is not null) added++;
        }
        NoteStore.Log("todo2 newrow paste lines=" + lines.Count + " added=" + added);
        CloseNewRow("paste");
    }

    /// <summary>
    /// Only the first line of raw becomes the item; later lines are ignored. Returns null for a
    /// blank first line or when NoteStore has no home tile.
    /// </summary>
    private TileCustomItem? NewRowCreate(string raw, bool noTime)
    {
        var title = FirstLineOf(raw);
        if (title.Length == 0) return null;
        string body = title;
        DateTime? when = null;
        // The reminder applies only when parsing succeeds and also yields a time; otherwise the
        // full first line stays as the title. The title is the text without the time, unless
        // nothing would be left.
        if (!noTime && TodoQuickTime.Parse(title, DateTime.Now, out var stripped, out var t) && t is not null)
        {
            if (!string.IsNullOrWhiteSpace(stripped)) body = stripped;
            when = t;
        }
        // The home tile is looked up only after the title is known to be non-empty, so an empty
        // entry logs nothing about a missing home tile.
        var home = NoteStore.HomeTile();
        if (home is null) { NoteStore.Log("todo2 newrow: no home tile"); return null; }
        // Id uses the GUID "N" format (32 hex digits, no hyphens) and CreatedAt is UTC. New rows
        // always get the same tag and priority colour and start unpinned; the reminder is enabled
        // exactly when a time was parsed.
        var item = new TileCustomItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = body,
            CreatedAt = DateTime.UtcNow,
            Tag = "今日要事",
            PriorityColor = "#00DCA0",
            IsPinned = false,
            ReminderTime = when,
            ReminderEnabled = when is not null
        };
        // The item is added to the home tile's in-memory list before it is persisted, so a later
        // FindItem or a signature check in OnTick finds it.
        home.Config.Items.Add(item);
        NoteStore.Persist(item);
        NoteStore.Log("todo2 newrow commit title=" + body + " when=" + (when?.ToString("yyyy-MM-dd HH:mm") ?? "-"));
        return item;
    }

    /// <summary>
    /// Recomputes the reminder hint from the first line on each edit, but re-renders the widget
    /// only when the hint text changes. The layout pass runs every time because the widget may have
    /// moved.
    /// </summary>
    private void NewRowTextEdited()
    {
        var widget = _newRowWidget;
        var box = _newRowBox;
        if (box is null || widget is null) return;
        var hint = "";
        var first = FirstLineOf(box.Text);
        if (!widget.NewRowNoTime && first.Length > 0
            && TodoQuickTime.Parse(first, DateTime.Now, out _, out var t) && t is not null)
        {
            // For example, text that parses to 9:00 tomorrow produces the alarm glyph followed by
            // the tomorrow label and "09:00".
            hint = "⏰ " + WhenLabel(t.Value);
        }
        if (hint != widget.NewRowHint)
        {
            widget.NewRowHint = hint;
            widget.RenderWidget();
        }
        NewRowLayout();
    }

    /// <summary>
    /// Ignored unless w hosts the open row. The flag stops both the hint and NewRowCreate from
    /// parsing a time, until Enter or CloseNewRow resets it. Focus is then given back to the box.
    /// </summary>
    internal void NewRowClickNoTime(GeniusDesktopWidget w)
    {
        if (!ReferenceEquals(w, _newRowWidget) || _newRowBox is null) return;
        w.NewRowNoTime = true;
        w.NewRowHint = "";
        NoteStore.Log("todo2 newrow notime");
        w.RenderWidget();
        _newRowBox.FocusBox();
    }

    /// <summary>
    /// Null becomes "". The text is cut at the first CR or LF and then trimmed, so "  buy milk
    /// \nmore" gives "buy milk".
    /// </summary>
    private static string FirstLineOf(string s)
    {
        s ??= "";
        int cut = s.IndexOfAny(new[] { '\r', '\n' });
        return (cut >= 0 ? s[..cut] : s).Trim();
    }

    /// <summary>
    /// Dates are compared with DateTime.Today: today and tomorrow get a word prefix, any other date
    /// a month-day prefix, and the time is always 24-hour HH:mm.
    /// </summary>
    private static string WhenLabel(DateTime t)
    {
        var today = DateTime.Today;
        var tail = t.ToString("HH:mm");
        if (t.Date == today) return "今天 " + tail;
        if (t.Date == today.AddDays(1)) return "明天 " + tail;
        return t.ToString("M月d日") + " " + tail;
    }

    /// <summary>
    /// Keeps the box over the widget's title rectangle in screen coordinates. Bounds is assigned
    /// only when it differs, so the 80 ms watch ticks do not move the box when nothing changed.
    /// </summary>
    private void NewRowLayout()
    {
        var widget = _newRowWidget;
        var box = _newRowBox;
        if (widget is null || box is null || widget.IsDisposed || box.IsDisposed) return;
        var r = widget.NewRowTitleScreenRect();
        if (box.Bounds != r) box.Bounds = r;
    }

    /// <summary>
    /// The fields are cleared before the box is hidden and closed, so any focus-loss or key event
    /// raised during Hide or Close finds no open row and returns early instead of committing again.
    /// </summary>
    private void CloseNewRow(string reason)
    {
        var box = _newRowBox;
        var widget = _newRowWidget;
        _newRowBox = null;
        _newRowWidget = null;
        _newRowMouseWas = false;
        _newRowWatch?.Stop();
        if (widget is not null && !widget.IsDisposed)
        {
            widget.NewRowOpen = false;
            widget.NewRowHint = "";
            widget.NewRowNoTime = false;
            widget.RenderWidget();
        }
        if (box is not null && !box.IsDisposed)
        {
            try { box.Hide(); box.Close(); }
            catch (Exception ex) { NoteStore.Log("todo2 newrow close failed: " + ex.Message); }
        }
        NoteStore.Log("todo2 newrow closed reason=" + reason);
    }

    /// <summary>
    /// 80 ms gives about 12 checks per second. The timer is created once; later rows only restart
    /// it if it is not already running.
    /// </summary>
    private void StartNewRowWatch()
    {
        if (_newRowWatch is null)
        {
            _newRowWatch = new System.Windows.Forms.Timer { Interval = 80 };
            _newRowWatch.Tick += (_, _) => NewRowWatchTick();
        }
        if (!_newRowWatch.Enabled) _newRowWatch.Start();
    }

    /// <summary>
    /// The watch stops itself once the row or widget is gone. Each tick re-aligns the box and, on
    /// the down edge of a mouse press whose cursor lies outside both the box and the widget,
    /// commits or discards the row like a focus loss.
    /// </summary>
    private void NewRowWatchTick()
    {
        var widget = _newRowWidget;
        var box = _newRowBox;
        if (box is null || widget is null || widget.IsDisposed || box.IsDisposed)
        {
            _newRowWatch?.Stop();
            return;
        }
        try
        {
            NewRowLayout();
            bool down = TodoNewRowFocus.MouseDown();
            if (down && !_newRowMouseWas)
            {
                var cp = Cursor.Position;
                if (!box.Bounds.Contains(cp) && !widget.Bounds.Contains(cp))
                    NewRowLeave("mouse-outside");
            }
            _newRowMouseWas = down;
        }
        catch (Exception ex) { NoteStore.Log("todo2 newrow watch failed: " + ex.Message); }
    }

    /// <summary>
    /// Debug hooks act only on a live box; NewRowDebugClose discards whatever text is present.
    /// </summary>
    internal void NewRowDebugSetText(string s) { if (_newRowBox is { IsDisposed: false } b) b.Text = s; }
    internal void NewRowDebugKey(string key) { if (_newRowBox is { IsDisposed: false } b) b.DebugDispatch(key); }
    internal void NewRowDebugClose() => NewRowDiscard("debug");
    /// <summary>
    /// True only for rows opened quietly, so a row the user opened normally is not reported as a
    /// debug row.
    /// </summary>
    internal bool NewRowDebugActive => _newRowIsDebug && NewRowIsOpen;

    /// <summary>
    /// If the item's row is currently laid out in the widget, its screen rectangle is passed as an
    /// anchor; otherwise the anchor is null. The widget's whole screen rectangle is always passed
    /// as well.
    /// </summary>
    internal void OpenTodoRow(GeniusDesktopWidget widget, string id, bool quiet = false)
    {
        var item = NoteStore.FindItem(id);
        if (item is null) return;
        Rectangle? rowAnchor = null;
        if (widget.TryGetTodoRow(id, out var rowRect))
            rowAnchor = widget.RectangleToScreen(rowRect);
        NoteWindows.OpenView(item, NoteStore.TileOf(item), rowAnchor, quiet, widget.RectangleToScreen(widget.ClientRectangle));
        NoteStore.Log("todo2 row open view " + id + " detail=" + NoteStore.HasDetail(item));
    }

    internal static List<GeniusMenuItem> PostponeItems(TileCustomItem item, Action? after = null)
    {
        return new()
        {
            new GeniusMenuItem("15 分钟后", "clock", () => { TodoPostpone(item, 0); after?.Invoke(); }),
            new GeniusMenuItem("1 小时后", "clock", () => { TodoPostpone(item, 1); after?.Invoke(); }),
            new GeniusMenuItem("今晚 8 点", "clock", () => { TodoPostpone(item, 2); after?.Invoke(); }),
            new GeniusMenuItem("明天上午 9 点", "clock", () => { TodoPostpone(item, 3); after?.Invoke(); }),
            new GeniusMenuItem("自定义时间…", "calendar", () => TodoTimePicker.Show(item, after)),
            GeniusMenuItem.Separator(),
            new GeniusMenuItem("不设时间", "clock", () => { ClearTodoTime(item); after?.Invoke(); })
        };
    }

    /// <summary>
    /// LastRemindedAt is reset along with the time, so the item holds no leftover reminder state.
    /// </summary>
    internal static void ClearTodoTime(TileCustomItem item)
    {
        item.ReminderTime = null;
        item.ReminderEnabled = false;
        item.LastRemindedAt = null;
        NoteStore.Persist(item);
        NoteStore.Log("todo2 clear time " + item.Id);
    }

    public bool HandleTodoV2Action(GeniusDesktopWidget widget, string action)
    {
        if (!action.StartsWith("todo_", StringComparison.Ordinal)) return false;
        try { return HandleTodoV2ActionInner(widget, action); }
        catch (Exception ex)
        {
            NoteStore.Log("todo2 action " + action + " failed: " + ex.Message);
            return true;
        }
    }

    private bool HandleTodoV2ActionInner(GeniusDesktopWidget widget, string action)
    {
        int colon = action.IndexOf(':');
        string head = colon > 0 ? action[..colon] : action;
        string arg = colon > 0 ? action[(colon + 1)..] : "";

        if (widget.NewRowOpen && !head.StartsWith("todo_newrow", StringComparison.Ordinal) && head != "todo_add")
            NewRowOutside(widget);

        switch (head)
        {
            case "todo_toggle":
                TodoCompleteOrUndo(widget, arg);
                return true;
            case "todo_undo":
                TodoUndo(widget);
                return true;
            case "todo_done_toggle":
                widget.TodoToggleDoneOpen();
                return true;
            case "todo_pinned_open":
            case "todo_pinned_more":
                widget.TodoOpenPinnedForce();
                return true;
            case "todo_more":
                ShowWidgetMenu(widget, Cursor.Position);
                return true;
            case "todo_postpone":
                ShowPostponeMenu(arg, Cursor.Position);
                return true;
            case "todo_add":
                TodoBeginNewRow(widget);
                return true;
            case "todo_newrow_info":
                NewRowInfo();
                return true;
            case "todo_newrow_notime":
                NewRowClickNoTime(widget);
                return true;
            case "todo_more_today":
                TodoCenterWindow.OpenTodayFromWidget(widget.Bounds);
                return true;
            case "todo_pencil":
                TodoOpenEditor(arg, widget);
                return true;
        }
        return false;
    }

    private void TodoCompleteOrUndo(GeniusDesktopWidget widget, string id)
    {
        var item = NoteStore.FindItem(id);
        if (item is null || item.IsPinned) return;
        if (item.IsCompleted) { TodoUndoItem(widget, item, null); return; }

        var home = HomeTile;
        if (home is null) return;
        var snap = new TodoUndoSnap
        {
            Id = item.Id,
            ReminderEnabled = item.ReminderEnabled,
            Steps = item.Steps.Select(s => (s, s.IsCompleted, s.CompletedAt)).ToList()
        };
        home.GeniusToggleTodo(item.Id);
        widget.TodoBeginComplete(item, snap);
    }

    /// <summary>
    /// If the item no longer exists the snapshot is dropped and the widget is only redrawn.
    /// </summary>
    private void TodoUndo(GeniusDesktopWidget widget)
    {
        var snap = widget.TodoTakeUndo();
        if (snap is null) return;
        var item = NoteStore.FindItem(snap.Id);
        if (item is not null) { TodoUndoItem(widget, item, snap); return; }
        widget.RenderWidget();
    }

    /// <summary>
    /// Toggles the item back only if it is still completed. Reminder and step states are restored
    /// only when the snapshot belongs to this item, so a stale snapshot for another item is
    /// consumed without being applied.
    /// </summary>
    private void TodoUndoItem(GeniusDesktopWidget widget, TileCustomItem item, TodoUndoSnap? snap = null)
    {
        snap ??= widget.TodoTakeUndo();
        var home = HomeTile;
        if (item.IsCompleted) home?.GeniusToggleTodo(item.Id);
        if (snap is not null && snap.Id == item.Id)
        {
            item.ReminderEnabled = snap.ReminderEnabled;
            foreach (var (step, done, at) in snap.Steps)
            {
                step.IsCompleted = done;
                step.CompletedAt = at;
            }
        }
        widget.TodoClearHoldAndToast();
        NoteStore.Persist(item);
        widget.RenderWidget();
        NoteStore.Log("todo2 undo " + item.Id + " completed=" + item.IsCompleted);
    }

    private void ShowPostponeMenu(string id, Point screen)
    {
        var item = NoteStore.FindItem(id);
        if (item is null) return;
        GeniusMenuWindow.ShowAt(null, PostponeItems(item, null), screen.X, screen.Y);
    }

    /// <summary>
    /// Option 0 adds 15 minutes and option 1 adds an hour. Option 2 means 20:00 today, or 20:00
    /// tomorrow if it is already 20:00 or later: at 21:30 it gives tomorrow 20:00, at 19:59 today
    /// 20:00. Option 3 and any other value give 09:00 tomorrow. LastRemindedAt is reset along with
    /// the new time.
    /// </summary>
    internal static void TodoPostpone(TileCustomItem item, int option)
    {
        var now = DateTime.Now;
        DateTime when = option switch
        {
            0 => now.AddMinutes(15),
            1 => now.AddHours(1),
            2 => now.Hour >= 20 ? now.Date.AddDays(1).AddHours(20) : now.Date.AddHours(20),
            _ => now.Date.AddDays(1).AddHours(9)
        };
        item.ReminderTime = when;
        item.ReminderEnabled = true;
        item.LastRemindedAt = null;
        NoteStore.Persist(item);
        NoteStore.Log("todo2 postpone " + item.Id + " option=" + option + " -> " + when.ToString("yyyy-MM-dd HH:mm"));
    }

    private void TodoOpenEditor(string id, GeniusDesktopWidget widget)
    {
        var item = NoteStore.FindItem(id);
        if (item is null) return;
        NoteWindows.OpenEditor(item, NoteStore.TileOf(item));
    }

    internal GeniusDesktopWidget? TodoWidgetForDebug =>
        _widgets.TryGetValue(GeniusWidgetKind.Todo, out var w) && !w.IsDisposed ? w : null;

    internal bool TodoDebugAction(GeniusDesktopWidget widget, string action) => HandleTodoV2Action(widget, action);

    internal TileWindow? TodoHomeForDebug => HomeTile;

    /// <summary>
    /// One row of the anniversary widget. Days, IsToday and IsPast are copied from the item's
    /// countdown info for today, and DateText is pre-formatted for display.
    /// </summary>
    public sealed class EventEntry
    {
        public TileCustomItem Item { get; init; } = new();
        public int Days { get; init; }
        public bool IsToday { get; init; }
        public bool IsPast { get; init; }
        public string DateText { get; init; } = "";
    }

    /// <summary>
    /// The timer is created here but is not started until Start, so nothing ticks before the
    /// widgets exist.
    /// </summary>
    private GeniusWidgetManager(WorkspaceManager wm)
    {
        _wm = wm;
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => OnTick();
    }

    /// <summary>
    /// Any previous manager is shut down first, so only one timer and one set of windows exist.
    /// Instance is set before Start so code running during Start can already reach the new manager.
    /// </summary>
    public static void Initialize(WorkspaceManager wm)
    {
        Shutdown();

        var manager = new GeniusWidgetManager(wm);
        Instance = manager;
        manager.Start();
    }

    /// <summary>
    /// Instance is cleared before Dispose, so static readers see no manager while its windows are
    /// being closed.
    /// </summary>
    public static void Shutdown()
    {
        var manager = Instance;
        Instance = null;
        manager?.Dispose();
    }

    // ---------- 各种类的说明（设置页分组用）----------

    public static List<(GeniusWidgetKind Kind, string Name, string Desc, string Group)> Knowledge()
        => Enum.GetValues(typeof(GeniusWidgetKind)).Cast<GeniusWidgetKind>()
            .Select(k => { var (n, d, g) = KindKnowledge(k); return (k, n, d, g); }).ToList();

    /// <summary>
    /// The default arm covers Anniversary and any kind not listed.
    /// </summary>
    public static (string Name, string Desc, string Group) KindKnowledge(GeniusWidgetKind kind) => kind switch
    {
        GeniusWidgetKind.ClockWeather => ("天气时钟", "时间、农历、今明两天天气和空气质量", "流体"),
        GeniusWidgetKind.Todo => ("今日待办", "和主页同一份待办，点圆圈就勾掉", "时间"),
        GeniusWidgetKind.SystemInfo => ("电脑状态", "CPU、内存、网速、磁盘、电池", "数据"),
        GeniusWidgetKind.Pomodoro => ("番茄钟", "专注倒计时，和桌宠的专注是同一个", "时间"),
        GeniusWidgetKind.Countdown => ("倒数日", "离重要日子还有几天", "时间"),
        _ => ("纪念日", "生日、纪念日、重要日子倒数", "信息"),
    };

    // ---------- 启停 ----------

    private void Start()
    {
        // Subscribed before any widget exists; Dispose removes the handler so the static event
        // does not keep a disposed manager alive.
        GeniusWeatherService.Updated += OnWeatherUpdated;

        // Pomodoro and Countdown report invisible at startup because the dictionary is still
        // empty, so only kinds with a saved flag open here.
        foreach (GeniusWidgetKind kind in Enum.GetValues(typeof(GeniusWidgetKind)))
        {
            if (!IsVisible(kind)) continue;

            // A docked system-info card shows only the taskbar monitor, with no desktop window.
            if (kind == GeniusWidgetKind.SystemInfo && Settings.SystemInfoDockedToTaskbar)
            {
                DockSystemInfoToTaskbar(animated: false);
                continue;
            }

            ShowWidget(kind);
        }

        // The timer starts before the first weather request, and RefreshWeather stamps the request
        // time so the next tick does not refetch.
        _timer.Start();
        RefreshWeather();
    }

    /// <summary>
    /// Saved flags decide visibility for most kinds; Pomodoro and Countdown are visible exactly
    /// while their window is in _widgets.
    /// </summary>
    public bool IsVisible(GeniusWidgetKind kind) => kind switch
    {
        GeniusWidgetKind.ClockWeather => Settings.ClockWeatherVisible,
        GeniusWidgetKind.Todo => Settings.TodoVisible,
        GeniusWidgetKind.SystemInfo => Settings.SystemInfoVisible,
        // 番茄钟 / 倒数日没有存盘的开关：开着就算显示，只在本次运行内有效
        GeniusWidgetKind.Pomodoro or GeniusWidgetKind.Countdown => _widgets.ContainsKey(kind),
        _ => Settings.AnniversaryVisible
    };

    /// <summary>
    /// A no-op for Pomodoro and Countdown: their state changes through the ShowWidget and
    /// HideWidget calls made by Toggle.
    /// </summary>
    private void SetVisibleFlag(GeniusWidgetKind kind, bool visible)
    {
        switch (kind)
        {
            case GeniusWidgetKind.ClockWeather: Settings.ClockWeatherVisible = visible; break;
            case GeniusWidgetKind.Todo: Settings.TodoVisible = visible; break;
            case GeniusWidgetKind.SystemInfo: Settings.SystemInfoVisible = visible; break;
            case GeniusWidgetKind.Pomodoro or GeniusWidgetKind.Countdown: break;
            default: Settings.AnniversaryVisible = visible; break;
        }
    }

    /// <summary>
    /// Flips the current visibility, stores it, and shows or hides the window. A docked system-info
    /// card comes back as the taskbar monitor. The workspace state is saved on every toggle.
    /// </summary>
    public void Toggle(GeniusWidgetKind kind)
    {
        bool visible = !IsVisible(kind);
        SetVisibleFlag(kind, visible);

        if (visible)
        {
            if (kind == GeniusWidgetKind.SystemInfo && Settings.SystemInfoDockedToTaskbar)
                DockSystemInfoToTaskbar(animated: false);
            else
                ShowWidget(kind);
        }
        else
        {
            HideWidget(kind);
        }

        _wm.SaveState();
    }

    /// <summary>
    /// An existing live window is only re-shown and redrawn. Otherwise a new one is created, placed
    /// before its first Show so it does not appear at a default spot first, and replaces any
    /// disposed entry.
    /// </summary>
    public void ShowWidget(GeniusWidgetKind kind)
    {
        if (_widgets.TryGetValue(kind, out var existing) && !existing.IsDisposed)
        {
            existing.Show();
            existing.RenderWidget();
            return;
        }

        var widget = new GeniusDesktopWidget(kind, this);
        widget.Location = ResolvePosition(kind, widget.Size, widget.Kind == GeniusWidgetKind.Todo ? widget.TodoScale : 1.0);
        _widgets[kind] = widget;
        widget.Show();
    }

    /// <summary>
    /// Hiding system info also hides the taskbar monitor. The entry is removed before Close, so a
    /// window closed this way is rebuilt by the next ShowWidget.
    /// </summary>
    public void HideWidget(GeniusWidgetKind kind)
    {
        if (kind == GeniusWidgetKind.SystemInfo)
            HideTaskbarMonitor();

        if (_widgets.TryGetValue(kind, out var widget))
        {
            _widgets.Remove(kind);
            if (!widget.IsDisposed) widget.Close();
        }
    }

    // ---------- 位置 ----------

    private Point ResolvePosition(GeniusWidgetKind kind, Size size, double todoScale = 1.0)
    {
        // Pomodoro and Countdown have no saved coordinates, so (-1,-1) always sends them to
        // DefaultPosition.
        var (x, y) = kind switch
        {
            GeniusWidgetKind.ClockWeather => (Settings.ClockWeatherX, Settings.ClockWeatherY),
            GeniusWidgetKind.Todo => (Settings.TodoX, Settings.TodoY),
            GeniusWidgetKind.SystemInfo => (Settings.SystemInfoX, Settings.SystemInfoY),
            GeniusWidgetKind.Pomodoro or GeniusWidgetKind.Countdown => (-1, -1),
            _ => (Settings.AnniversaryX, Settings.AnniversaryY)
        };

        if (kind == GeniusWidgetKind.Todo)
        {
            var home = Screen.FromPoint(new Point(x, y));
            var anchored = TodoPosMemory.Resolve(
                Settings.TodoRelX, Settings.TodoRelY,
                Settings.TodoDevice, home.DeviceName,
                home.WorkingArea,
                todoScale, size.Width, size.Height);
            if (anchored is not null) return anchored.Value;
        }

        var candidate = new Rectangle(x, y, size.Width, size.Height);
        // The saved point counts as visible if it is not below -5000 and some working area both
        // intersects the widget rectangle and contains the point 12 px below its top centre. For
        // x=100, width 300 that point is (250, y+12), so the title strip must be on a screen.
        bool visible = x >= -5000 && y >= -5000 && System.Windows.Forms.Screen.AllScreens.Any(s =>
            s.WorkingArea.IntersectsWith(candidate)
            && s.WorkingArea.Contains(new Point(x + size.Width / 2, y + 12)));
        // At least one coordinate must also be non-negative, which rejects the (-1,-1) reset value
        // even when it would pass the screen check.
        if ((x >= 0 || y >= 0) && visible)
            return new Point(x, y);

        return DefaultPosition(kind, size);
    }

    private static Point DefaultPosition(GeniusWidgetKind kind, Size size)
    {
        // Falls back to a 1920x1040 area when there is no primary screen.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1040);
        int margin = 28;
        int gap = 16;

        // Main column sits 28 px from the right and top edges. With a working area from x=0 to
        // 1920 and a 320 px wide widget, x = 1920 - 320 - 28 = 1572 and y = 28.
        int x = area.Right - size.Width - margin;
        int y = area.Top + margin;

        if (kind == GeniusWidgetKind.Todo)
            y += GeniusDesktopWidget.PreferredHeight(GeniusWidgetKind.ClockWeather) + gap;
        else if (kind == GeniusWidgetKind.Anniversary)
            y += GeniusDesktopWidget.PreferredHeight(GeniusWidgetKind.ClockWeather) + gap
               + GeniusDesktopWidget.PreferredHeight(GeniusWidgetKind.Todo) + gap;
        else if (kind == GeniusWidgetKind.SystemInfo)
            y += GeniusDesktopWidget.PreferredHeight(GeniusWidgetKind.ClockWeather) + gap
               + GeniusDesktopWidget.PreferredHeight(GeniusWidgetKind.Todo) + gap
               + GeniusDesktopWidget.PreferredHeight(GeniusWidgetKind.Anniversary) + gap;
        else if (kind is GeniusWidgetKind.Pomodoro or GeniusWidgetKind.Countdown)
        {
            // 第二列：排在主列左边，番茄钟在上
            x -= size.Width + gap;
            if (kind == GeniusWidgetKind.Countdown) y += GeniusDesktopWidget.PreferredHeight(GeniusWidgetKind.Pomodoro) + gap;
        }

        return new Point(x, y);
    }

    public void ResetPositions()
    {
        Settings.ClockWeatherX = Settings.ClockWeatherY = -1;
        Settings.TodoX = Settings.TodoY = -1;
        Settings.TodoRelX = Settings.TodoRelY = null;
        Settings.TodoDevice = null;
        Settings.AnniversaryX = Settings.AnniversaryY = -1;
        Settings.SystemInfoX = Settings.SystemInfoY = -1;

        foreach (var (kind, widget) in _widgets.ToList())
        {
            if (widget.IsDisposed) continue;
            widget.Location = DefaultPosition(kind, widget.Size);
        }
        _wm.SaveState();
    }

    /// <summary>一键排整齐：回到屏幕右上角，从上往下排成一列（同 ResetPositions）。</summary>
    public void ArrangeWidgets() => ResetPositions();

    public void SavePosition(GeniusDesktopWidget widget)
    {
        switch (widget.Kind)
        {
            case GeniusWidgetKind.ClockWeather:
                Settings.ClockWeatherX = widget.Left;
                Settings.ClockWeatherY = widget.Top;
                break;
            case GeniusWidgetKind.Todo:
                Settings.TodoX = widget.Left;
                Settings.TodoY = widget.Top;
                var screen = Screen.FromPoint(new Point(widget.Left, widget.Top));
                var (rx, ry) = TodoPosMemory.FromPoint(new Point(widget.Left, widget.Top),
                    screen.WorkingArea, widget.TodoScale);
                Settings.TodoRelX = rx;
                Settings.TodoRelY = ry;
                Settings.TodoRelScale = widget.TodoScale;
                Settings.TodoDevice = screen.DeviceName;
                break;
            case GeniusWidgetKind.SystemInfo:
                Settings.SystemInfoX = widget.Left;
                Settings.SystemInfoY = widget.Top;
                break;
            case GeniusWidgetKind.Pomodoro or GeniusWidgetKind.Countdown:
                return;
            default:
                Settings.AnniversaryX = widget.Left;
                Settings.AnniversaryY = widget.Top;
                break;
        }
        _wm.SaveState();
    }

    // ---------- 数据（读首页里的便签） ----------

    private TileWindow? HomeTile =>
        _wm.Tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox && t.Config.HasDesktopAssistantHome)
        ?? _wm.Tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox);

    /// <summary>
    /// Demo items, when present, replace the home tile's items. Pinned items are always listed. A
    /// dated item (reminder time preferred over due date) is listed when dated today, or when
    /// overdue and still open. An undated item is listed while open or when it was completed today
    /// in local time. So an open item due yesterday is shown, but a completed one due yesterday is
    /// not.
    /// </summary>
    public List<TileCustomItem> GetTodayTodos()
    {
        var home = HomeTile;
        var demo = PromoDemo.Items;
        if (home is null && demo is null) return new List<TileCustomItem>();

        var today = DateTime.Today;
        return (demo ?? home!.Config.Items)
            .Where(it => !it.IsEvent())
            .Where(it =>
            {
                if (it.IsPinned) return true;
                DateTime? when = it.ReminderTime ?? it.DueDate;
                if (when.HasValue)
                {
                    if (when.Value.Date == today) return true;
                    if (!it.IsCompleted && when.Value.Date < today) return true;
                    return false;
                }

                if (!it.IsCompleted) return true;
                return it.CompletedAt?.ToLocalTime().Date == today;
            })
            .OrderBy(it => it.ReminderTime ?? it.DueDate ?? DateTime.MaxValue)
            .ThenBy(it => it.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Lists events with a target date that are not completed, taken from demo items when present,
    /// otherwise from the home tile.
    /// </summary>
    public List<EventEntry> GetUpcomingEvents()
    {
        var home = HomeTile;
        var demo = PromoDemo.Items;
        if (home is null && demo is null) return new List<EventEntry>();

        var today = DateTime.Today;
        var result = new List<EventEntry>();

        foreach (var it in (demo ?? home!.Config.Items)
                     .Where(x => x.IsEvent() && x.TargetDate.HasValue && !x.IsCompleted))
        {
            var (days, _, isToday, isPast) = it.GetCountdownInfo(today);
            bool isAnniversary = it.ItemType == TodoItemType.Anniversary || it.IsAnniversaryRepeatYearly;
            // Past events show their own target date; others show today plus the remaining days,
            // which for yearly items is the next occurrence.
            var at = isPast ? it.TargetDate!.Value.Date : today.AddDays(days);
            string dateText = $"{at:yyyy年M月d日}" + (isAnniversary ? " · 每年" : " · 倒计时");

            result.Add(new EventEntry
            {
                Item = it,
                Days = days,
                IsToday = isToday,
                IsPast = isPast,
                DateText = dateText
            });
        }

        // Upcoming events (including today's) come first, then past ones, each group sorted by
        // Days.
        return result.OrderBy(e => e.IsPast ? 1 : 0).ThenBy(e => e.Days).ToList();
    }

    private string TodoSignature()
    {
        var sb = new StringBuilder();
        foreach (var it in GetTodayTodos())
            sb.Append(it.Id).Append(it.IsCompleted ? '1' : '0').Append(it.Title).Append(it.ReminderTime?.Ticks ?? it.DueDate?.Ticks).Append('|');
        return sb.ToString();
    }

    /// <summary>
    /// Includes Days and IsToday, so a countdown that moves to a new day produces a new signature.
    /// </summary>
    private string EventSignature()
    {
        var sb = new StringBuilder();
        foreach (var e in GetUpcomingEvents())
            sb.Append(e.Item.Id).Append(e.Item.Title).Append(e.Days).Append(e.IsToday ? 'T' : 'F').Append('|');
        return sb.ToString();
    }

    // ---------- Tick ----------

    private void OnTick()
    {
        // The timer can still tick after Dispose has begun, so a disposed manager exits at once.
        if (_disposed) return;

        try
        {
            var now = DateTime.Now;

            // A skin change redraws every window once; RenderAll also records the version.
            if (GeniusSkins.Version != _lastSkinVersion)
            {
                _lastSkinVersion = GeniusSkins.Version;
                RenderAll();
            }

            // These three kinds are redrawn every second without a signature check.
            RenderKind(GeniusWidgetKind.ClockWeather);
            RenderKind(GeniusWidgetKind.Anniversary);
            RenderKind(GeniusWidgetKind.Pomodoro);
            // A new minute clears both signatures so the next even-second check redraws the lists.
            // Content that depends on the current date, such as an item becoming overdue at
            // midnight, is picked up within a minute.
            if (now.Minute != _lastMinute)
            {
                _lastMinute = now.Minute;
                _lastTodoSignature = "";
                _lastEventSignature = "";
            }
            // Signatures are rebuilt only on even seconds, so the list queries run at most every
            // other tick, and only for widgets that exist.
            if (now.Second % 2 == 0)
            {
                if (_widgets.ContainsKey(GeniusWidgetKind.Todo))
                {
                    var tSig = TodoSignature();
                    if (tSig != _lastTodoSignature)
                    {
                        _lastTodoSignature = tSig;
                        RenderKind(GeniusWidgetKind.Todo);
                    }
                }

                if (_widgets.ContainsKey(GeniusWidgetKind.Anniversary))
                {
                    var eSig = EventSignature();
                    if (eSig != _lastEventSignature)
                    {
                        _lastEventSignature = eSig;
                        RenderKind(GeniusWidgetKind.Anniversary);
                    }
                }
            }

            // 天气刷新标记的改动，统一在计时器里落盘
            if (_settingsDirty)
            {
                // Cleared before saving, so a flag set again during the save survives to the next
                // tick.
                _settingsDirty = false;
                _wm.SaveState();
            }

            // Weather is refetched every 30 minutes, and only while the clock widget is shown.
            if (IsVisible(GeniusWidgetKind.ClockWeather))
            {
                if ((now - _lastWeatherRefresh).TotalMinutes >= 30)
                    RefreshWeather();
            }
        }
        catch (Exception)
        {
        }
    }

    // ---------- 让位动画 ----------

    public IEnumerable<Rectangle> VisibleBounds(GeniusDesktopWidget? except = null)
        => _widgets.Values.Where(w => !ReferenceEquals(w, except) && !w.IsDisposed && w.Visible).Select(w => w.Bounds).ToList();

    /// <summary>
    /// For each owner id, the widgets moved out of its way with their original and pushed
    /// positions; RestoreRoomFor consumes the entry.
    /// </summary>
    private readonly Dictionary<string, List<PushedWidget>> _pushed = new();
    /// <summary>
    /// The home tile moved for an owner: the tile, where it was, and where it was sent.
    /// </summary>
    private readonly Dictionary<string, (TileWindow tile, Point original, Point pushed)> _pushedHome = new();

    private sealed class PushedWidget
    {
        public GeniusDesktopWidget Widget = null!;
        public Point Original, Pushed;
    }

    /// <summary>
    /// Moves widgets and the home tile out of a box owned by ownerId, once per owner until
    /// restored. Windows overlapping the box grown by 12 px are blockers, handled nearest-first.
    /// The home tile moves first, then each blocker in turn gets a free spot. Each spot taken is
    /// added to the obstacle list, so later moves avoid it.
    /// </summary>
    public void MakeRoomFor(string ownerId, Rectangle box)
    {
        try
        {
            if (_pushed.ContainsKey(ownerId) || _pushedHome.ContainsKey(ownerId)) return;
            var area = Screen.FromRectangle(box).WorkingArea;
            var keepOut = Rectangle.Inflate(box, 12, 12);

            var widgets = _widgets.Values.Where(w => !w.IsDisposed && w.Visible).ToList();
            var blockers = widgets.Where(w => w.Bounds.IntersectsWith(keepOut))
                                  .OrderBy(w => Distance(Center(w.Bounds), Center(box))).ToList();

            var home = GeniusPetManager.HomeTile;
            bool homeInWay = home is not null && home.Config.Id != ownerId
                && home.IsShownOnDesktop && home.Bounds.IntersectsWith(keepOut);

            if (blockers.Count == 0 && !homeInWay) return;

            var obstacles = new List<Rectangle> { box };
            // Tiles that are edge-hidden, nested or hidden by mode are not obstacles, and neither
            // are the owner's tile or the home tile, which is added separately below.
            var workspace = WorkspaceManager.Current;
            if (workspace is not null)
                obstacles.AddRange(workspace.Tiles
                    .Where(t => t.Config.Id != ownerId && !ReferenceEquals(t, home)
                        && !t.Config.EdgeHidden && !t.Config.InNest && !t.IsHiddenByMode)
                    .Select(t => t.Bounds));
            // Non-blocking widgets stay in place, so their current bounds are obstacles.
            obstacles.AddRange(widgets.Except(blockers).Select(w => w.Bounds));

            if (homeInWay && home is not null)
            {
                var homeFrom = home.Bounds;
                // If the home tile finds no free spot it stays, and its current bounds become an
                // obstacle for the widget moves.
                var homeTo = FindFreeSpot(homeFrom, obstacles, area, 12);
                if (homeTo is not null)
                {
                    _pushedHome[ownerId] = (home, homeFrom.Location, homeTo.Value);
                    LogDodge($"主页让位：{homeFrom.Location} → {homeTo.Value}（盒子 {box}）");
                    home.DodgeTo(homeTo.Value, 240);
                    obstacles.Add(new Rectangle(homeTo.Value, homeFrom.Size));
                }
                else obstacles.Add(homeFrom);
            }
            else if (home is not null && home.IsShownOnDesktop && home.Config.Id != ownerId)
            {
                obstacles.Add(home.Bounds);
            }

            var plan = new List<PushedWidget>();
            foreach (var w in blockers)
            {
                var from = w.Bounds;
                var to = FindFreeSpot(from, obstacles, area, 12);
                // A blocker with no free spot stays where it is and is left out of the plan, so
                // restore does not move it.
                if (to is null) continue;
                obstacles.Add(new Rectangle(to.Value, from.Size));
                plan.Add(new PushedWidget { Widget = w, Original = from.Location, Pushed = to.Value });
                AnimateTo(w, to.Value, 240);
            }
            if (plan.Count > 0) _pushed[ownerId] = plan;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The home tile returns only if its config position still equals the spot it was pushed to; if
    /// the user moved it meanwhile it stays. A widget returns if it is still at its pushed spot or
    /// still animating there.
    /// </summary>
    public void RestoreRoomFor(string ownerId)
    {
        if (_pushedHome.TryGetValue(ownerId, out var homeInfo))
        {
            _pushedHome.Remove(ownerId);
            bool unchanged = homeInfo.tile.Config.X == homeInfo.pushed.X
                          && homeInfo.tile.Config.Y == homeInfo.pushed.Y;
            LogDodge(unchanged
                ? $"主页回原位 {homeInfo.original}"
                : "主页被挪过，不回原位");
            if (unchanged) homeInfo.tile.DodgeTo(homeInfo.original, 260);
        }

        if (!_pushed.TryGetValue(ownerId, out var plan)) return;
        _pushed.Remove(ownerId);

        foreach (var push in plan)
        {
            if (push.Widget.IsDisposed) continue;
            var now = push.Widget.Location;
            if (now == push.Pushed || _anims.ContainsKey(push.Widget))
                AnimateTo(push.Widget, push.Original, 260);
        }
    }

    /// <summary>
    /// Drops the widget from every push plan and stops any running animation, so a later restore
    /// does not act on it.
    /// </summary>
    public void ForgetPush(GeniusDesktopWidget widget)
    {
        foreach (var push in _pushed.Values)
            push.RemoveAll(p => ReferenceEquals(p.Widget, widget));
        if (_anims.TryGetValue(widget, out var t)) { t.Stop(); t.Dispose(); _anims.Remove(widget); }
    }

    /// <summary>
    /// Appends one timestamped line to a log file under local application data; any exception is
    /// ignored.
    /// </summary>
    private static void LogDodge(string text)
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenithWorkspace", "zenith_desktop.log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}\n");
        }
        catch { }
    }

    private static Point Center(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);
    private static double Distance(Point a, Point b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>
    /// Searches left, right, up and down in 8 px steps up to 1600 px. In each direction it takes
    /// the first free position and gives up once a candidate lies fully outside the area. The score
    /// is the distance, with vertical moves weighted by 1.15, so a left spot at 80 px (score 80)
    /// beats an upward one at 72 px (82.8). Returns null when no direction has a free spot.
    /// </summary>
    private static Point? FindFreeSpot(Rectangle r, List<Rectangle> obstacles, Rectangle area, int gap)
    {
        // A candidate must lie fully inside the area and keep clear of every obstacle. Inflating
        // by gap-1, with edge-touching rectangles not counting as intersecting, leaves at least 11
        // px between them for a gap of 12.
        bool Free(Rectangle c) => area.Contains(c)
            && !obstacles.Any(o => Rectangle.Inflate(o, gap - 1, gap - 1).IntersectsWith(c));

        Point? best = null;
        double bestScore = double.MaxValue;
        foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            for (int step = 0; step <= 1600; step += 8)
            {
                var c = new Rectangle(r.X + dx * step, r.Y + dy * step, r.Width, r.Height);
                if (!area.IntersectsWith(c)) break;
                if (!Free(c)) continue;
                double score = step * (dx != 0 ? 1.0 : 1.15);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c.Location;
                }
                break;
            }
        }
        return best;
    }

    /// <summary>
    /// At most one animation timer per widget; AnimateTo replaces any running one and each timer
    /// removes itself when done.
    /// </summary>
    private readonly Dictionary<GeniusDesktopWidget, System.Windows.Forms.Timer> _anims = new();

    /// <summary>
    /// Cancels any running animation on the widget. If it is already at the target, onComplete runs
    /// at once. Otherwise a 10 ms timer moves it along an ease-out cubic timed by a stopwatch, so
    /// late ticks do not slow it: at half the duration it has covered 1-0.5³ = 87.5% of the
    /// distance.
    /// </summary>
    private void AnimateTo(GeniusDesktopWidget w, Point to, int duration, Action? onComplete = null)
    {
        if (_anims.TryGetValue(w, out var old)) { old.Stop(); old.Dispose(); _anims.Remove(w); }
        var from = w.Location;
        if (from == to) { onComplete?.Invoke(); return; }

        var clock = Stopwatch.StartNew();
        var timer = new System.Windows.Forms.Timer { Interval = 10 };
        timer.Tick += (_, _) =>
        {
            if (w.IsDisposed) { timer.Stop(); timer.Dispose(); _anims.Remove(w); return; }
            double p = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / duration);
            double e = 1 - Math.Pow(1 - p, 3);
            w.Location = new Point((int)Math.Round(from.X + (to.X - from.X) * e),
                                   (int)Math.Round(from.Y + (to.Y - from.Y) * e));
            if (p >= 1)
            {
                timer.Stop();
                timer.Dispose();
                _anims.Remove(w);
                onComplete?.Invoke();
            }
        };
        _anims[w] = timer;
        timer.Start();
    }

    /// <summary>
    /// Like Handles, but also requires the window to be visible.
    /// </summary>
    public List<nint> VisibleWidgetHandles()
        => _widgets.Values.Where(w => !w.IsDisposed && w.IsHandleCreated && w.Visible).Select(w => w.Handle).ToList();

    /// <summary>
    /// Records the skin version so the next tick does not redraw everything again. The snapshot
    /// list allows the dictionary to change during rendering.
    /// </summary>
    public void RenderAll()
    {
        _lastSkinVersion = GeniusSkins.Version;
        foreach (var widget in _widgets.Values.ToList())
            if (!widget.IsDisposed) widget.RenderWidget();
    }

    /// <summary>
    /// Does nothing when the kind has no live window.
    /// </summary>
    private void RenderKind(GeniusWidgetKind kind)
    {
        if (_widgets.TryGetValue(kind, out var w) && !w.IsDisposed)
            w.RenderWidget();
    }

    // ---------- 天气 ----------

    public void RefreshWeather()
    {
        // The request time is stamped before the background fetch starts, so the 30-minute
        // interval counts from the request. The markDirty callback only sets a flag; OnTick saves
        // on the UI thread.
        _lastWeatherRefresh = DateTime.Now;
        GeniusWeatherService.RefreshInBackground(Settings, markDirty: () => _settingsDirty = true);
    }

    /// <summary>设置页「立即刷新」：天气重取，待办 / 纪念日签名清空，全部重画。</summary>
    public void RefreshActiveData()
    {
        RefreshWeather();
        _lastTodoSignature = "";
        _lastEventSignature = "";
        RenderAll();
    }

    /// <summary>
    /// The event may come from a background thread, so rendering is posted to the widget's UI
    /// thread with BeginInvoke; exceptions from posting to a closing window are ignored.
    /// </summary>
    private void OnWeatherUpdated()
    {
        if (_disposed) return;
        if (_widgets.TryGetValue(GeniusWidgetKind.ClockWeather, out var widget) && !widget.IsDisposed && widget.IsHandleCreated)
        {
            try { widget.BeginInvoke(new Action(widget.RenderWidget)); } catch { }
        }
    }

    // ---------- 菜单动作 ----------

    public void PromptWeatherCity()
    {
        // The hint changes when the weather service flags its network-based location as untrusted.
        // Quick picks are Chinese cities when the local UTC offset is +8 (within 0.01 h) and other
        // world cities otherwise.
        string current = Settings.WeatherCity ?? "";
        string hint = GeniusWeatherService.LocationUntrusted
            ? $"按网络定位到的是「{GeniusWeatherService.IpGuessCity}」，和这台电脑的时区对不上（可能开了代理），请选一下所在城市。"
            : "输入城市名（中文或英文都可以）。留空 = 按网络自动定位。";

        bool utc8 = Math.Abs(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours - 8) < 0.01;
        var examples = utc8
            ? new[] { "北京", "上海", "广州", "深圳", "杭州", "成都", "重庆", "武汉", "西安", "南京", "苏州", "长沙" }
            : new[] { "Los Angeles", "San Francisco", "Seattle", "New York", "Vancouver", "Toronto", "London", "Sydney", "Singapore", "Tokyo" };
        var dialog = new GeniusInputDialog("天气城市", hint, current, city =>
        {
            // Stored coordinates and the resolved city name are cleared, so the next refresh
            // locates the newly entered city instead of reusing the old result.
            Settings.WeatherCity = (city ?? "").Trim();
            Settings.WeatherLatitude = null;
            Settings.WeatherLongitude = null;
            Settings.WeatherResolvedCity = "";
            _wm.SaveState();
            RefreshWeather();
        }, quickPick: examples, autoConfirm: false, confirmText: "确定",
            placeholder: "例如：上海 / Los Angeles");
        dialog.ShowCentered();
    }

    public void HandleAction(GeniusDesktopWidget widget, string action)
    {
        if (HandleTodoV2Action(widget, action)) return;
        var home = HomeTile;
        try
        {
            if (action == "weather")
            {
                if (GeniusWeatherService.Current is null && !string.IsNullOrEmpty(GeniusWeatherService.LastError))
                    PromptWeatherCity();
                else
                    RefreshWeather();
                return;
            }
            if (action == "todo_add") { NoteWindows.OpenNew(); return; }
            if (action == "anniv_add") { home?.GeniusAddAnniversary(); return; }
            if (action == "open_reminders") { TodoCenterWindow.OpenFromAnywhere(); return; }
            if (action == "open_anniversary") { home?.GeniusShowSection("anniversary"); return; }
            if (action.StartsWith("todo_toggle:", StringComparison.Ordinal))
            {
                // Clearing the signature makes the next even-second check redraw the list as well
                // as this immediate redraw.
                home?.GeniusToggleTodo(action["todo_toggle:".Length..]);
                _lastTodoSignature = "";
                widget.RenderWidget();
                return;
            }
            if (action.StartsWith("todo_edit:", StringComparison.Ordinal))
            {
                OpenTodoRow(widget, action["todo_edit:".Length..]);
                return;
            }
            if (action == "sysinfo_dock") { DockSystemInfoToTaskbar(); return; }
            if (action == "pomodoro") { GeniusPetManager.ToggleFocus(); widget.RenderWidget(); return; }
            if (action == "sysinfo_menu")
            {
                // Opens the menu 36 px in from the card's top-right corner, not at the cursor.
                ShowWidgetMenu(widget, widget.PointToScreen(new Point(widget.Width - 36, 36)));
                return;
            }
            if (action == "sysinfo_taskmgr")
            {
                try { Process.Start(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true }); } catch { }
                return;
            }
            if (action == "sysinfo_disk") { NovaSpaceWindow.Open(); return; }
            if (action.StartsWith("event_edit:", StringComparison.Ordinal))
            {
                home?.GeniusEditItem(action["event_edit:".Length..]);
                return;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Adds kind-specific entries, then the shared arrange and hide entries. The default branch
    /// covers Anniversary and every other kind not listed, including Pomodoro and Countdown. Each
    /// checkable system-info option flips its setting, saves and resizes the card.
    /// </summary>
    public void ShowWidgetMenu(GeniusDesktopWidget widget, Point screen)
    {
        var kind = widget.Kind;
        var items = new List<GeniusMenuItem>();

        switch (kind)
        {
            case GeniusWidgetKind.ClockWeather:
                items.Add(new GeniusMenuItem("刷新天气", "refresh", RefreshWeather));
                items.Add(new GeniusMenuItem("设置天气城市…", "location", PromptWeatherCity));
                break;
            case GeniusWidgetKind.Todo:
                items.Add(new GeniusMenuItem("记录待办", "plus", () => NoteWindows.OpenNew()));
                items.Add(new GeniusMenuItem("打开提醒列表", "list", () => TodoCenterWindow.OpenFromAnywhere()));
                break;
            case GeniusWidgetKind.SystemInfo:
                items.Add(new GeniusMenuItem("收起到任务栏", "down", () => DockSystemInfoToTaskbar()) { Hint = "透明贴合任务栏" });
                items.Add(GeniusMenuItem.Separator());
                items.Add(new GeniusMenuItem("打开任务管理器", "monitor", () =>
                {
                    try { Process.Start(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true }); } catch { }
                }));
                items.Add(new GeniusMenuItem("空间分析…", "drive", () => NovaSpaceWindow.Open()));
                items.Add(GeniusMenuItem.Separator());
                items.Add(new GeniusMenuItem("显示网速", "network", () =>
                {
                    Settings.SystemInfoShowNet = !Settings.SystemInfoShowNet;
                    _wm.SaveState();
                    widget.UpdateSizeAndRender();
                }) { Checked = Settings.SystemInfoShowNet });
                items.Add(new GeniusMenuItem("显示磁盘", "drive", () =>
                {
                    Settings.SystemInfoShowDisk = !Settings.SystemInfoShowDisk;
                    _wm.SaveState();
                    widget.UpdateSizeAndRender();
                }) { Checked = Settings.SystemInfoShowDisk });
                items.Add(new GeniusMenuItem("显示电池", "power", () =>
                {
                    Settings.SystemInfoShowBattery = !Settings.SystemInfoShowBattery;
                    _wm.SaveState();
                    widget.UpdateSizeAndRender();
                }) { Checked = Settings.SystemInfoShowBattery });
                break;
            default:
                items.Add(new GeniusMenuItem("添加纪念日", "plus", () => HomeTile?.GeniusAddAnniversary()));
                items.Add(new GeniusMenuItem("打开纪念日列表", "gift", () => HomeTile?.GeniusShowSection("anniversary")));
                break;
        }

        items.Add(GeniusMenuItem.Separator());
        items.Add(new GeniusMenuItem("小组件重新排列", "layers", ResetPositions));
        // Hiding goes through Toggle so the saved visibility flag is updated as well.
        items.Add(new GeniusMenuItem("隐藏此小组件", "eye", () => Toggle(kind)));

        GeniusMenuWindow.ShowAt(null, items, screen.X, screen.Y);
    }

    public void ShowTodoRowMenu(GeniusDesktopWidget widget, string itemId, Point screen)
    {
        var item = NoteStore.FindItem(itemId);
        if (item is null) return;
        var home = NoteStore.TileOf(item);

        Action repaint = () =>
        {
            _lastTodoSignature = "";
            if (!widget.IsDisposed) widget.RenderWidget();
        };

        // 颜色：【无】直接一格，【红橙黄绿蓝紫】各带一个彩球
        List<GeniusMenuItem> ColorItems()
        {
            // The first entry clears the colour; six more follow, pairing the first six
            // ItemColorKeys entries with the labels in order, each with a coloured dot and a check
            // on the current key.
            var list = new List<GeniusMenuItem>
            {
                new("无", "", () => { item.ItemColor = null; NoteStore.Persist(item); repaint(); })
                {
                    Checked = string.IsNullOrEmpty(item.ItemColor)
                }
            };
            var labels = new[] { "红", "橙", "黄", "绿", "蓝", "紫" };
            for (int i = 0; i < 6; i++)
            {
                // Taken into a local on each pass so every lambda captures its own key.
                var key = TodoRowPainter.ItemColorKeys[i];
                list.Add(new GeniusMenuItem(labels[i], "", () => { item.ItemColor = key; NoteStore.Persist(item); repaint(); })
                {
                    IconImage = MenuDot(TodoRowPainter.ColorOfKey(key) ?? Color.Gray),
                    Checked = item.ItemColor == key
                });
            }
            return list;
        }

        TodoMenuWindow.ShowAt(new List<GeniusMenuItem>
        {
            new("打开详情", "list", () => OpenTodoRow(widget, item.Id)),
            new("编辑详情", "edit", () => NoteWindows.OpenEditor(item, home)) { Hint = "步骤、图片、清单" },
            GeniusMenuItem.Separator(),
            new("提醒", "clock", null) { Children = () => PostponeItems(item, repaint) },
            new("颜色", "palette", null) { Children = ColorItems },
            new(item.IsPinned ? "取消常驻" : "设为常驻", "pin",
                () => { item.IsPinned = !item.IsPinned; NoteStore.Persist(item); repaint(); }),
            new(item.IsCompleted ? "标记未完成" : "标记完成", "check",
                () => { home?.GeniusToggleTodo(item.Id); repaint(); }),
            new("复制标题", "copy", () =>
            {
                try { Clipboard.SetText(item.Title ?? ""); } catch { }
            })
        }, screen.X, screen.Y);
    }

    /// <summary>
    /// Dot bitmaps keyed by ARGB value; each colour is drawn once and reused by later menus.
    /// </summary>
    private static readonly Dictionary<int, Image> _menuDots = new();
    /// <summary>
    /// Draws a 10 px filled circle inset 3 px on a transparent 16x16 bitmap, so the dot is centred.
    /// </summary>
    private static Image MenuDot(Color c)
    {
        if (_menuDots.TryGetValue(c.ToArgb(), out var hit)) return hit;

        var bmp = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(c);
            g.FillEllipse(brush, 3, 3, 10, 10);
        }
        _menuDots[c.ToArgb()] = bmp;
        return bmp;
    }

    // ---------- 系统监控卡收起 ----------

    public void DockSystemInfoToTaskbar(bool animated = true)
    {
        // The docked flag is saved first, so a restart docks the card too. When animated and
        // shown, the card slides 60 px down over 160 ms, and only then hides and the taskbar
        // monitor appears; otherwise both happen at once.
        Settings.SystemInfoDockedToTaskbar = true;
        _wm.SaveState();

        if (_widgets.TryGetValue(GeniusWidgetKind.SystemInfo, out var w))
        {
            if (animated && !w.IsDisposed && w.Visible)
            {
                int targetY = w.Top + 60;
                AnimateTo(w, new Point(w.Left, targetY), 160, () =>
                {
                    w.Hide();
                    ShowTaskbarMonitor();
                });
                return;
            }
            else w.Hide();
        }

        ShowTaskbarMonitor();
    }

    /// <summary>
    /// The card's position is recomputed, it is shown 40 px below that point and slides up over 180
    /// ms. If no live card exists, ShowWidget builds one.
    /// </summary>
    public void RestoreSystemInfoToDesktop()
    {
        Settings.SystemInfoDockedToTaskbar = false;
        _wm.SaveState();

        HideTaskbarMonitor();

        if (_widgets.TryGetValue(GeniusWidgetKind.SystemInfo, out var w) && !w.IsDisposed)
        {
            var pos = ResolvePosition(GeniusWidgetKind.SystemInfo, w.Size);
            w.Location = new Point(pos.X, pos.Y + 40);
            w.Show();
            w.RenderWidget();
            AnimateTo(w, pos, 180);
        }
        else
        {
            ShowWidget(GeniusWidgetKind.SystemInfo);
        }
    }

    /// <summary>
    /// Recreates the monitor window only when it is missing or disposed, and refreshes its content
    /// on every call.
    /// </summary>
    public void ShowTaskbarMonitor()
    {
        if (_taskbarMonitor is null || _taskbarMonitor.IsDisposed)
            _taskbarMonitor = new TaskbarMonitorWindow(this);

        if (!_taskbarMonitor.Visible)
            _taskbarMonitor.Show();

        _taskbarMonitor.UpdateAndRender();
    }

    /// <summary>
    /// Only hides, so the same window is reused by the next ShowTaskbarMonitor.
    /// </summary>
    public void HideTaskbarMonitor()
    {
        if (_taskbarMonitor is not null && !_taskbarMonitor.IsDisposed)
            _taskbarMonitor.Hide();
    }

    /// <summary>
    /// Unsubscribes from the static weather event before anything else, so no new redraws are
    /// posted while windows close. Close on each widget is wrapped so one failing window does not
    /// stop the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        GeniusWeatherService.Updated -= OnWeatherUpdated;
        _timer.Stop();
        _timer.Dispose();
        if (_taskbarMonitor is not null && !_taskbarMonitor.IsDisposed)
        {
            try { _taskbarMonitor.Close(); } catch { }
            _taskbarMonitor.Dispose();
            _taskbarMonitor = null;
        }

        foreach (var widget in _widgets.Values.ToList())
        {
            try { if (!widget.IsDisposed) widget.Close(); } catch { }
        }
        _widgets.Clear();
    }
}
