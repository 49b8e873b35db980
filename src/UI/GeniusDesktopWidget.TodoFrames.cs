using System.Diagnostics;
using System.Drawing.Text;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;


namespace VelteRix.Prototype.UI;

/// <summary>
/// v38 todo card: hierarchy-preserving pill redesign. Seven overlapping
/// pills keep their dark halo stroke + toast-style card interior; the list
/// lives in pill D (today header + up to 3 soft rows + 余 N 件 + pencil).
/// ≥5px block gaps. Idle tick reads a set-once state board — whole-surface
/// alpha law forbids breathing pills (v37.t10).
/// </summary>
internal sealed partial class GeniusDesktopWidget : Form
{
    /// <summary>v2.1: max/median sparkline. min==max (1 sample / flat) draws nothing.</summary>
    private static void DrawSparkline(Graphics g, Rectangle bounds, IReadOnlyList<float> data, float maxVal, Color strokeColor)
    {
        // Fewer than two samples cannot form a line, so nothing is drawn; with count >= 2 the
        // (count - 1) divisor below is never zero.
        if (data == null || data.Count < 2) return;

        int count = data.Count;
        // The scale floor is 1, so a max below 1 still maps values against 1 and small series stay
        // low in the box instead of filling it.
        float safeMax = Math.Max(1f, maxVal);
        var points = new PointF[count];

        for (int i = 0; i < count; i++)
        {
            // Samples are spread evenly across the full width, with the first at the left edge and
            // the last at the right edge. For example, 5 samples over 100px land at x offsets 0,
            // 25, 50, 75 and 100.
            float x = bounds.X + ((float)i / (count - 1)) * bounds.Width;
            // Values above max or below zero are clamped into the box, so spikes and negatives
            // never draw outside the bounds.
            float normalizedVal = Math.Clamp(data[i] / safeMax, 0f, 1f);
            float y = bounds.Bottom - (normalizedVal * bounds.Height);
            points[i] = new PointF(x, y);
        }

        try
        {
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddLines(points);
                // These two lines drop from the last point to the baseline and run back to the
                // first point, closing the area under the line for the fill.
                path.AddLine(points[points.Length - 1], new PointF(points[points.Length - 1].X, bounds.Bottom));
                path.AddLine(new PointF(points[points.Length - 1].X, bounds.Bottom), new PointF(points[0].X, bounds.Bottom));
                path.CloseFigure();
                using (var fillBrush = new SolidBrush(Color.FromArgb(38, strokeColor))) g.FillPath(fillBrush, path);
            }
            using (var pen = new Pen(strokeColor, 1.5f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round }) g.DrawLines(pen, points);
            var lastPt = points[points.Length - 1];
            // The white dot marks the newest sample, which is always the last point.
            using (var headBrush = new SolidBrush(Color.White)) g.FillEllipse(headBrush, lastPt.X - 2.5f, lastPt.Y - 2.5f, 5f, 5f);
        }
        catch { }
    }

    /// <summary>Draws a sleek, glass-capsule horizontal progress bar.</summary>
    private static void DrawProgressBar(Graphics g, Rectangle bounds, float percent, Color color)
    {
        using (var trackPath = ZenithGlassRenderer.CreateCapsulePath(bounds))
        using (var trackBrush = new SolidBrush(Color.FromArgb(30, 255, 255, 255))) g.FillPath(trackBrush, trackPath);
        // Percent is taken on a 0–100 scale. For example, 50 on a 200px track gives a 100px bar.
        float safePercent = Math.Clamp(percent / 100f, 0f, 1f);
        int barWidth = (int)Math.Round(bounds.Width * safePercent);
        // A bar under 4px is skipped, so at near-zero load only the track shows.
        if (barWidth >= 4)
        {
            var barRect = new Rectangle(bounds.X, bounds.Y, barWidth, bounds.Height);
            using (var barPath = ZenithGlassRenderer.CreateCapsulePath(barRect))
            using (var barBrush = new SolidBrush(color)) g.FillPath(barBrush, barPath);
        }
    }

    /// <summary>Dynamic thresholds: normal = theme accent, >=85% = 高 (amber), >=95% = 满 (red).</summary>
    private static Color GetLoadColor(float percent)
    {
        // The higher threshold is tested first. Swapping these two checks would make 95%+ show
        // amber.
        if (percent >= 95f) return Color.FromArgb(255, 69, 58); // 🔴 Red
        if (percent >= 85f) return Color.FromArgb(255, 159, 10); // 🟠 Amber
        return GeniusSkins.AccentColor; // Normal — follows active skin accent
    }

    /// <summary>v38 debug probe: row rect for a todo id (for Debug_Hover).</summary>
    public bool TryGetTodoRow(string id, out Rectangle row) => _todoRowRects.TryGetValue(id, out row);

    private string HitAction(Point p)
    {
        // Hits are walked in reverse, so the most recently registered rect wins where regions
        // overlap. An empty string means no action is under the point.
        for (var i = _hits.Count - 1; i >= 0; i--) // topmost wins
            if (_hits[i].rect.Contains(p)) return _hits[i].action;
        return "";
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // The outside-click check runs before the left-button filter, so a right or middle press
        // elsewhere also closes the open new row.
        base.OnMouseDown(e);
        // v0.3 A0 外部点击：todo 条 (含新行/空态) 还开着时，别处一按就收掉。
        // 按在 todo_newrow* 自身的控件上 (×/i) 不算外部，放行它各自的逻辑。
        if (NewRowOpen && !HitAction(e.Location).StartsWith("todo_newrow", StringComparison.Ordinal))
            _manager.NewRowOutside(this);
        if (e.Button != MouseButtons.Left) return;
        _mouseDown = true;
        _dragMoved = false;
        // The drag origin is stored in screen coordinates, because the window itself moves during
        // the drag and client coordinates would shift under the cursor.
        _dragStartCursor = Cursor.Position;
        _dragStartPos = Location;
        TodoRowPressed(e.Location); // v0.4.2：备忘行排序按下记忆
        // Capture keeps move and up events coming to this form even when the cursor leaves it
        // mid-drag.
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Cmd+N 预热（OBSERVATION_50 §P0-1）：鼠标意图到来时预建 LWE + VISIBLE_BORDER
        // 两条窗口缓存，抹掉首开瞬发的 30–50 ms 底层窗口构造。Todo 组件是主使用入口，
        // 只订阅 Todo，避免不相关组件的意图反复探测。
        if (_kind == GeniusWidgetKind.Todo) VelteRix.Prototype.UI.Notes.NoteWindows.WarmOnIntent();
        if (_mouseDown)
        {
            // Deltas come from the screen cursor rather than e.Location, for the same reason the
            // drag origin is kept in screen coordinates.
            var cp = Cursor.Position;
            var dx = cp.X - _dragStartCursor.X;
            var dy = cp.Y - _dragStartCursor.Y;
            // A row reorder in progress takes the move, so the window never drags at the same
            // time.
            if (TodoRowDragMove(dx, dy)) return; // 备忘行拖动排序中：窗口不动，只重排
            // A move counts as a drag only past 3px on either axis. Smaller jitter still ends as a
            // click on mouse-up.
            if (!_dragMoved && (Math.Abs(dx) > 3 || Math.Abs(dy) > 3))
            {
                _dragMoved = true;
            }

            if (_dragMoved)
            {
                // ── Fancy Snap & Alignment Lines ──
                var proposedBounds = new Rectangle(_dragStartPos.X + dx, _dragStartPos.Y + dy, Width, Height);

                // Collect obstacle bounds: all visible genius widgets + regular tiles
                var obstacles = new List<Rectangle>(_manager.VisibleBounds(this));
                var ws = WorkspaceManager.Current;
                if (ws != null)
                {
                    obstacles.AddRange(ws.Tiles
                        .Where(t => !t.Config.EdgeHidden && !t.Config.InNest && !t.IsHiddenByMode)
                        .Select(t => t.Bounds));
                }

                // Snapping uses the working area of the screen under the cursor, so multi-monitor
                // drags clamp to the monitor being dragged onto.
                var workingArea = System.Windows.Forms.Screen.FromPoint(cp).WorkingArea;
                var snapResult = Spatial.FancySnapEngine.ComputeSnap(proposedBounds, obstacles, workingArea);

                Location = new Point(snapResult.AdjustedX, snapResult.AdjustedY);
                // A manual drag position replaces any automatic push offset the manager holds.
                _manager.ForgetPush(this);
            }
        }
        else
        {
            // Hover feedback — hand cursor over actionable regions (행동 가시화)
            _hover = e.Location;
            var a = HitAction(e.Location);
            Cursor = a.Length > 0 ? Cursors.Hand : Cursors.Default;
            // Repaint only when the hovered action changes, not on every pixel of movement.
            if (a != _hoverAction)
            {
                _hoverAction = a;
                TodoHoverChanged();
                RenderWidget(); // v41: 达标 peek hover-gate (no-op off-kind/off-mood)
            }
        }
    }

    /// <summary>Hover-out also repaints the achieved peek (Explorer-column close).</summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // (-1, -1) lies outside every hit rect, so any hover highlight clears.
        _hover = new Point(-1, -1);
        if (_hoverAction.Length > 0) { _hoverAction = ""; TodoHoverChanged(); RenderWidget(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Right)
        {
            // 备忘行右键 → 行面板（编辑/完成状态/推迟）；否则组件菜单。
            var ra = HitAction(e.Location);
            // Row actions have the form "kind:id". The c > 0 check requires a kind before the
            // colon, and the id after it is passed to the row menu.
            var c = ra.IndexOf(':');
            if (c > 0 && (ra.StartsWith("todo_edit:", StringComparison.Ordinal)
                       || ra.StartsWith("todo_toggle:", StringComparison.Ordinal)
                       || ra.StartsWith("todo_postpone:", StringComparison.Ordinal)
                       || ra.StartsWith("todo_pencil:", StringComparison.Ordinal))) // 铅笔进行中才弹
            { _manager.ShowTodoRowMenu(this, ra[(c + 1)..], Cursor.Position); return; } // 行内 accent 条在铅笔上收编；其余身份元素交给外壳 chrome 托盘/托盘外右键
            _manager.ShowWidgetMenu(this, Cursor.Position);
            return;
        }
        // Only a left press that started on this form, with _mouseDown set, is finished here.
        if (e.Button != MouseButtons.Left || !_mouseDown) return;
        _mouseDown = false;
        Capture = false;
        // A row reorder ends here and never falls through to the click action.
        if (_rowDragging) { TodoRowDragEnd(); return; } // 备忘行拖动排序收尾
        _rowPress = "";
        // A window drag saves its position and suppresses the click, so dropping the widget never
        // triggers the control under the cursor.
        if (_dragMoved)
        {
            _dragMoved = false;
            _manager.SavePosition(this);
            return;
        }

        var action = HitAction(e.Location);
        if (action.Length > 0) _manager.HandleAction(this, action);
    }

    /// <summary>
    /// The array is indexed by DayOfWeek, where Sunday is 0, so the list must start with Sunday.
    /// </summary>
    private static string Weekday(DateTime d) => new[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" }[(int)d.DayOfWeek];

    internal static string LunarText(DateTime dt)
    {
        try
        {
            var cal = new System.Globalization.ChineseLunisolarCalendar();
            var year = cal.GetYear(dt);
            var month = cal.GetMonth(dt);
            var day = cal.GetDayOfMonth(dt);
            // In a leap year GetMonth runs 1..13. GetLeapMonth returns the ordinal of the inserted
            // month, or 0 when the year has none.
            var leap = cal.GetLeapMonth(year);
            var isLeapMonth = leap > 0 && month == leap;
            // Months at or after the leap slot shift down by one to the traditional number. For
            // example, with leap = 5, month 5 becomes 闰四 and month 6 becomes 五.
            if (leap > 0 && month >= leap) month--;
            var nums = new[] { "", "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
            var days = new[] { "初", "十", "廿", "三" };
            var dayNames = new[] { "", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
            // Exact tens need special names, because the generic rule would give 十 instead of 初十
            // for day 10. Other days combine tens and units, for example 21 becomes 廿一.
            var dayText = day == 10 ? "初十"
                : day == 20 ? "二十"
                : day == 30 ? "三十"
                : days[day / 10] + dayNames[day % 10];
            return "农历" + (isLeapMonth ? "闰" : "") + (month is >= 1 and <= 12 ? nums[month] : month.ToString()) + "月" + dayText;
        }
        catch { return ""; }
    }

    /// <summary>Wheel coordinate of the title “新待办” while the new row is open — old-path ghost
    /// detaches onto formal rule ghosts. Synthesized desktop-widget geometry: title at (60, y+6).</summary>
    internal Rectangle NewRowTitleScreenRect()
    {
        // Before the first DrawNewRow, NewRowY is negative, so a default y of 62 is used.
        var sy = NewRowY < 0 ? 62d : NewRowY;
        // The width 221 equals 298 - 39 - 8 - 30, the same text width DrawNewRow gives the
        // placeholder title.
        return RectangleToScreen(TodoPxRect(60, sy + 6, 221, 20));
    }

    internal void DrawNewRow(Graphics g, TodoInk ink, double y)
    {
        // The row's y position is recorded so that NewRowTitleScreenRect and DebugPaintBitmap can
        // place the title text on the same line.
        NewRowY = y;
        double cx = 21, w = 298; // == todo card content rect
        var m = GeniusWidgetManager.NewRowTextNow;
        using (var gp = new Pen(ink.Ring, 1.5f)) g.DrawEllipse(gp, new RectangleF((float)cx + 8f, (float)y + 12f, 20f, 20f));
        // v0.3 A0: empty placeholder only when the text is truly empty — after 月/周
        // the "新待办" stays (old code rewrote Text="" and it read as input loss).
        if (m.Length == 0)
            TodoText(g, "新待办", TodoFont(14), ink.Ter, cx + 39, y + 6, w - 39 - 8 - 30, 20);
        // Fold both helpers into ONE line: 不设时间 + 月 + 周 collided visually on the
        // 298px row. When 月/周 is showing, the i moves behind its editor AND the 不设时间
        // removes entirely (v0.3 H8) — it competed with 月/周, the row grew to 58px and
        // pushed the 备忘 title down (waistline bug).
        if (NewRowHint.Length > 0)
        {
            TodoText(g, NewRowHint, TodoFont(11), ink.Sec, cx + 39, y + 25, w - 39 - 8 - 22, 14);
            TodoText(g, "×", TodoFont(13), ink.Ter, cx + w - 8 - 16, y + 24, 16, 16, StringAlignment.Center);
            // The hit rect uses exactly the same box as the × glyph, so clicks land where it is
            // drawn.
            Hit(cx + w - 8 - 16, y + 24, 16, 16, "todo_newrow_notime");
        }
        // v0.3 A0 H8: i anchors flush-right — open or closed, the icon stays put
        // (old open state moved it to ×'s left, breaking its own rule).
        // During starting state (Text != ""), the i button is hidden (H21).
        if (m.Length > 0)
        {
            using (var fill = new SolidBrush(ink.Fill))
                g.FillEllipse(fill, (float)(cx + w - 8 - 22), (float)(y + 11), 22f, 22f);
            TodoText(g, "i", TodoFont(12, FontStyle.Bold), ink.Sec, cx + w - 8 - 22, y + 11, 22, 22, StringAlignment.Center);
            Hit(cx + w - 8 - 22, y + 11, 22, 22, "todo_newrow_info");
        }
    }

    /// <summary>v38 debug: fresh full-frame bitmap (baked pills + list) at
    /// dump time — used for the Today_pill.png artifact the panel reads.</summary>
    internal Bitmap DebugPaintBitmap()
    {
        var p = PlanTodo(DateTime.Now);
        // Both dimensions are floored at 1, because a zero-size Bitmap cannot be created. The
        // caller owns and disposes the returned bitmap.
        var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, TodoPx(p.H)));
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(GeniusSkins.BreatheDark ? Color.FromArgb(255, 28, 28, 30) : Color.FromArgb(255, 242, 242, 247));
            DrawTodoStatic(g, p);
            var nm = GeniusWidgetManager.NewRowTextNow;
            // Typed text is drawn only while the row is open and after it has been laid out once.
            // NewRowY >= 0 guards against an unplaced row.
            if (NewRowOpen && nm.Length > 0 && NewRowY >= 0)
            {
                var gs = g.Save();
                // Coordinates are logical, so the scale transform maps them to device pixels, the
                // same as the static paint.
                g.ScaleTransform((float)TodoScale, (float)TodoScale);
                TodoText(g, nm, TodoFont(14), TodoColors().Text, 60, NewRowY + 6, 221, 20);
                g.Restore(gs);
            }
            return bmp;
        }
    }

    private bool TodoDoneOpen => _todoDoneOpen;
    private bool TodoPinnedForce => _todoPinnedForce;
    private TodoToastState? TodoToast => _todoToast;

    private bool TodoToastActive(DateTime now) => _todoToast != null && now < _todoToast.Until;

    private bool TodoHoldActive(string id, DateTime now)
        => _todoHold.TryGetValue(id, out var hold) && now < hold;

    private static bool TodoIsBreathing(TodoPlan p)
        => p.Next != null
           && (TodoWhen(p.Next) ?? p.Now) - p.Now is { TotalMinutes: >= 0 and <= 15 }
           && !VelteRix.Prototype.UI.Notes.NoteMotion.ReducedMotion();

    /// <summary>v39 泳道 C: 40 ms breath timer runs only while the entry is
    /// genuinely breathing (next ≤15 min, motion on) — the no-next/hold state
    /// is static pixels and needs zero ticks (停了 ≠ 坏了).</summary>
    private void TodoKeepTimer(TodoPlan p)
    {
        var breath = TodoIsBreathing(p);
        // v41: hidden while a note window (or unfocused scene) covers it —
        // overlap invisible, nothing measurable, so zero ticks/rebuilds; the
        // cached _todoFrame (breath demoted to角标) shows on reveal.
        if (!_todoCovered && (breath || _todoHold.Count > 0 || _todoToast != null))
            TodoEnsureTimer();
        if (breath) TodoEnsureWatch();
        else { _todoWatch?.Stop(); _todoCovered = false; }
    }

    private void TodoEnsureTimer()
    {
        if (_todoTimer == null)
        {
            _todoTimer = new System.Windows.Forms.Timer { Interval = 40 };
            // The Tick handler is attached once, when the timer is created. Later calls only
            // restart it.
            _todoTimer.Tick += (_, _) => TodoTick();
        }
        if (!_todoTimer.Enabled) _todoTimer.Start();
    }

    private void TodoTick()
    {
        // v0.4.2 fail-loud seg4: a broken tick used to 静默 every frame while
        // WidgetDebugLog stayed silent — classify and record.
        try { TodoTickCore(); }
        catch (Exception ex) { TodoLogFailure("tick", ex); }
    }

    private void TodoTickCore()
    {
        if (IsDisposed) return;
        if (TodoV2Debug.ForceRenderFail) throw new InvalidOperationException("debug: forced tick failure");
        var now = DateTime.Now;
        // Expired holds are copied to a list before removal, because removing from the dictionary
        // while enumerating it throws.
        foreach (var kv in _todoHold.Where(kv => kv.Value <= now).ToList()) _todoHold.Remove(kv.Key);
        if (_todoToast != null && !TodoToastActive(now)) _todoToast = null;
        TodoStepFades(); // v39 泳道M: layer opacity ramps
        if (!_todoCovered) TodoTickRender(); // v39 泳道 C: paints only when visible
        // v38 patch: timer must stop when nothing is animating — the old
        // interval/timer were never reset after the done animation.
        if (_todoHold.Count == 0 && _todoToast == null && !TodoFadeBusy()
            && (_todoPlan == null || !TodoIsBreathing(_todoPlan)))
        { _todoTimer?.Stop(); _todoWatch?.Stop(); }
    }

    // Ease-out frame count read from
    // GetTimestamp clock (design's 14-frame model); breath keeps its own 3.2 s sine.
    internal double TodoDoneAnim(string id)
    {
        if (!_doneAnimAt.TryGetValue(id, out var t0)) return -1;
        // Progress runs 0..1 over 280 ms. A return of -1 means no animation is running or it has
        // finished.
        var prog = Stopwatch.GetElapsedTime(t0).TotalMilliseconds / 280.0;
        return prog >= 1 ? -1 : prog;
    }

    internal string TodoDoneAnimKey => _doneAnimAt.Count > 0 ? "|da" + _doneAnimSeq : "";

    private void TodoStartDoneAnim(string id)
    {
        if (VelteRix.Prototype.UI.Notes.NoteMotion.ReducedMotion()) return;
        // Timestamp only (G5 核对): the per-tick DateTime.UtcNow made a
        // clock-adjust freeze the animation; the frame index stays derived.
        _doneAnimAt[id] = Stopwatch.GetTimestamp();
        _doneAnimT ??= new System.Windows.Forms.Timer { Interval = 15 };
        // Unsubscribing before subscribing keeps exactly one handler on the shared timer, however
        // many completions start.
        _doneAnimT.Tick -= DoneAnimTick;
        _doneAnimT.Tick += DoneAnimTick;
        _doneAnimT.Start();
    }

    private void DoneAnimTick(object? sender, EventArgs e)
    {
        if (IsDisposed) { _doneAnimT?.Stop(); return; }
        foreach (var kv in _doneAnimAt.ToList())
            if (Stopwatch.GetElapsedTime(kv.Value).TotalMilliseconds > 320) _doneAnimAt.Remove(kv.Key);
        _doneAnimSeq++;
        RenderWidget();
        if (_doneAnimAt.Count == 0) _doneAnimT?.Stop();
    }

    internal void TodoBeginComplete(TileCustomItem item, TodoUndoSnap snap)
    {
        TodoStartDoneAnim(item.Id);
        var now = DateTime.Now;
        _todoHold[item.Id] = now.AddMilliseconds(1200);
        _todoToast = new TodoToastState { Id = item.Id, Title = item.Title ?? "",
                                          Until = now.AddSeconds(4), Snap = snap };
        TodoEnsureTimer();
        RenderWidget();
    }

    internal TodoUndoSnap? TodoTakeUndo()
    {
        var t = _todoToast;
        if (t == null) return null;
        // Taking the snapshot also clears the toast and hold, so an undo can only be taken once.
        _todoToast = null;                  // 撤回 cancels the 1.2 s linger+fade
        _todoHold.Remove(t.Id);
        return t.Snap;
    }

    internal void TodoToggleDoneOpen() { _todoDoneOpen = !_todoDoneOpen; RenderWidget(); }
    internal void TodoOpenPinnedForce() { _todoPinnedForce = true; RenderWidget(); }
    internal void TodoClearHoldAndToast() { _todoHold.Clear(); _todoToast = null; }
    internal TodoPlan? DebugPlan => _todoPlan;
    internal void DebugSetHover(Point p) => _hover = p;
    internal bool DebugRowRect(string id, out Rectangle r) => _todoRowRects.TryGetValue(id, out r);

    internal string DebugTiming(int n)
    {
        var sw = Stopwatch.StartNew();
        for (var i = 0; i < n; i++) PlanTodo(DateTime.Now);
        var planMs = sw.Elapsed.TotalMilliseconds / n;
        sw.Restart();
        for (var i = 0; i < n; i++) TodoRenderFrame();
        var frameMs = sw.Elapsed.TotalMilliseconds / n;
        return $"plan={planMs:0.00}ms renderFrame={frameMs:0.00}ms";
    }

    private (bool has, string brief) TodoDetail(TileCustomItem it)
    {
        var now = DateTime.Now;
        // Detail lookups are cached for 2 s per id. This bounds store reads, because the key
        // builder calls this for every shown row on every frame.
        if (_todoDetailCache.TryGetValue(it.Id, out var c) && (now - c.t).TotalSeconds < 2)
            return (c.has, c.brief);
        var has = Notes.NoteStore.HasDetail(it);
        var brief = has ? Notes.NoteStore.SummaryFor(it) : "";
        // Past 300 entries the whole cache is cleared, which keeps memory bounded without
        // per-entry eviction.
        if (_todoDetailCache.Count > 300) _todoDetailCache.Clear();
        _todoDetailCache[it.Id] = (now, has, brief);
        return (has, brief);
    }

    /// <summary>v39 §A2: Finder-like cache key — frame identity is
    /// widget Left/Top + size + logical pixels + every static input (skin/
    /// appearance/accent/plan signature); empty list never consults it.</summary>
    private string TodoStaticKey(TodoPlan p)
    {
        var sb = new StringBuilder();
        // Every input that changes static pixels must be part of this key, including hover
        // position and minute-resolution time. An input missing from the key would leave a stale
        // cached frame on screen.
        sb.Append($"{Width}x{Height}|{TodoScale:0.000}|{GeniusSkins.Version}|{GeniusSkins.Current.Key}|{Files.FinderTheme.Dark}|{GeniusSkins.AccentHex}|{p.Now:yyyyMMddHHmm}|{_hover.X},{_hover.Y}|{p.Rows}{p.More}{p.PinnedOpen}{p.DoneShown}{p.Toast}{p.Total}{p.DoneCount}|{TodoDoneOpen}{TodoPinnedForce}|{TodoVisualKey()}|");
        if (p.Next is { } nx)
        {
            var (h1, b1) = TodoDetail(nx);
            sb.Append(nx.Id).Append(nx.Title).Append(h1).Append(b1).Append('|');
        }
        foreach (var it in p.Shown)
        {
            var (h1, b1) = TodoDetail(it);
            sb.Append(it.Id).Append(it.Title).Append(it.IsCompleted != false ? 1 : 0)
              .Append(TodoWhen(it)?.Ticks).Append(h1).Append(b1).Append(';');
        }
        foreach (var it in p.Pinned) sb.Append(it.Id).Append(it.Title).Append(';');
        foreach (var it in p.Done.Take(p.DoneShown)) sb.Append(it.Id).Append(it.Title).Append(';');
        if (TodoToast is { } t) sb.Append('|').Append(t.Id).Append(t.Title).Append(t.Until.Ticks);
        return sb.ToString();
    }

    private string TodoFrameKey(TodoPlan p)
        => $"{Left},{Top},{Width},{Height},{TodoPx(21)},{GeniusSkins.Version},{Files.FinderTheme.Dark},{DateTime.Now.Ticks / 3000000000L}" + "|" + TodoStaticKey(p) + TodoDoneAnimKey;

    /// <summary>v39 §A2: invalid cache → rebuild the full frame and push;
    /// idle breath only touches cached pixels + push (no RasterizeContent,
    /// no 70+ GDI ops, no CreateCompatibleDC/BitBlt).</summary>
    private void TodoRenderFrame()
    {
        try
        {
            if (TodoV2Debug.ForceRenderFail) throw new InvalidOperationException("debug: forced render failure");
            TodoRenderFrameCore();
        }
        catch (Exception ex)
        {
            // v0.4.2 fail-loud seg4: every caught exception logs + counts
            // (render.failures) so debug.log/snapshot flag it; users still
            // see finished pixels via Geometry7 fallback (never a bare border).
            TodoLogFailure("render", ex);
            // A failed render is logged and then painted by the fallback, so the widget is never
            // left blank.
            TodoFallbackRender();
        }
    }

    /// <summary>Normal paint path — never shows finished UI through catch.</summary>
    private void TodoRenderFrameCore()
    {
        // v38.1 测量泳道 tooling: segment timing stays behind name-only flags
        // (default render path untouched); Today seg.* rows come from real Paint.
        var seg = TodoV2Debug.SegTiming;
        var sw0 = Stopwatch.GetTimestamp();
        var sw = sw0;
        // If sizing reports false, nothing is drawn or pushed this pass.
        if (!PrepareTodoSize()) return;
        var tPlan = TodoLap(ref sw);
        var p = _todoPlan!;
        var rebuilt = false;
        var key = TodoFrameKey(p);
        var tKey = TodoLap(ref sw);
        // Full bitmap rebuild only when the styled frame really is stale;
        // breath uses the cached frame + halo region sync (empty lists skip
        // the body entirely and settle to a static frame).
        if (_todoFrame == null || key != _todoFrameKey || _todoFrame.Width != Width || _todoFrame.Height != Height)
        {
            TodoBuildFrame(p, key); rebuilt = true;
        }
        var tBuild = TodoLap(ref sw);
        if (_todoWork == null || _todoWork.Width != Width || _todoWork.Height != Height)
        {
            TodoEnsureDib(); rebuilt = true;
        }
        var tDib = TodoLap(ref sw);
        // Pre-v30 contract: idle breath is implemented by UpdateLayeredWindow.
        // Keep v39's region cache, but feed WS_EX_LAYERED and deliver every
        // frame through the same ULW path.
        var breathing = TodoIsBreathing(p) && !_todoCovered;
        double tCopy, tHalo;
        using (var g = Graphics.FromImage(_todoWork!))
        {
            GeniusDraw.PrepareHighQuality(g); // v0.3 A3: 标准质量预设
            if (rebuilt)
            {
                // SourceCopy replaces the destination pixels, including alpha, instead of blending
                // over the previous frame's halo.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImageUnscaled(_todoFrame!, 0, 0);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                _todoHaloPx = Rectangle.Empty;
            }
            else if (!_todoHaloPx.IsEmpty)
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                // On a breath tick, only the previous halo rect is restored from the clean frame
                // before the new halo is drawn over it.
                g.DrawImage(_todoFrame!, _todoHaloPx, _todoHaloPx, GraphicsUnit.Pixel);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                _todoHaloPx = Rectangle.Empty;
            }
            tCopy = TodoLap(ref sw);
            if (breathing)
            {
                _todoHaloPx = TodoHaloRect();
                DrawTodoHaloOn(g);
            }
            tHalo = TodoLap(ref sw);
        }
        TodoPush();
        var tPush = TodoLap(ref sw);
        TodoV2Debug.OnFrame(_kind, _todoWork);
        PromoCapture?.Invoke(_todoWork);
        // v0.4.2 snapshot perf: maintenance-time overwrite of
        // Notes/Debug/Debug_<Kind>_live.png with the freshly pushed frame. Breath
        // ticks rewrite only the halo ring — the snapshot is refreshed at rebuild
        // time (全量 Paint) instead, so the 3.2s breath cadence stops hitting
        // PNG+disk at 25 Hz (the measured ~4ms/frame tax).
        if (rebuilt || !breathing) TrySaveDebugSnapshot(_todoWork!);
        if (seg)
        {
            var mode = rebuilt ? "full" : "breath";
            TodoV2Debug.SegAdd(mode + ".plan", tPlan);
            TodoV2Debug.SegAdd(mode + ".key", tKey);
            TodoV2Debug.SegAdd(mode + ".build", tBuild);
            TodoV2Debug.SegAdd(mode + ".dib", tDib);
            TodoV2Debug.SegAdd(mode + ".copy", tCopy);
            TodoV2Debug.SegAdd(mode + ".halo", tHalo);
            TodoV2Debug.SegAdd(mode + ".push", tPush);
            TodoV2Debug.SegAdd(mode + ".total", Stopwatch.GetElapsedTime(sw0).TotalMilliseconds);
        }
    }

    /// <summary>v39 segment timing: laps advance a shared 百分位 stamp and
    /// return ms since the previous lap (names are the dump suffix).</summary>
    private static double TodoLap(ref long t)
    {
        var now = Stopwatch.GetTimestamp();
        var ms = Stopwatch.GetElapsedTime(t, now).TotalMilliseconds;
        // The stamp advances, so each lap measures only the time since the previous lap.
        t = now;
        return ms;
    }

    private void TodoTickRender()
    {
        // The timer owns the displayed frame. Quick input still repaints
        // through WM_PAINT, but must not keep a second frame clock waiting.
        _todoFromTick = true;
        try { RenderWidget(); }
        finally { _todoFromTick = false; }
    }

    /// <summary>Debug/admin only: force the ordinary breath path once.</summary>
    internal void DebugBreathFrame() => TodoTickRender();
    /// <summary>Debug/admin only: invalidate cache and force rebuild once.</summary>
    internal void DebugFullFrame() { _todoFrameKey = ""; RenderWidget(); }

    /// <summary>v39 §A2 路径D: rebuild the full solid frame (surface chrome,
    /// card ring, today/list/icons, files) once per cache key into _todoFrame.
    /// v41: static pixels (list hit-rects/hover hand inside DrawTodoStatic) are
    /// in the key via TodoStaticKey; breath strength read after color migration.</summary>
    private void TodoBuildFrame(TodoPlan p, string key)
    {
        var seg = TodoV2Debug.SegTiming;
        var sw = Stopwatch.GetTimestamp();
        Bitmap f;
        // A same-size bitmap is reused, and only a size change disposes and reallocates it.
        if (_todoFrame is { } old && old.Width == Width && old.Height == Height)
            f = old;
        else
        {
            _todoFrame?.Dispose();
            f = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }
        if (seg)
        {
            var now = Stopwatch.GetTimestamp();
            TodoV2Debug.SegAdd("full.alloc", Stopwatch.GetElapsedTime(sw, now).TotalMilliseconds);
            sw = now;
        }
        // Hit and row rects are cleared here because DrawTodoStatic re-registers them, so they
        // always match the frame being built.
        _hits.Clear();
        _todoRowRects.Clear();
        using (var g = Graphics.FromImage(f))
        {
            GeniusDraw.PrepareHighQuality(g); // v0.3 A3: 标准质量预设
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            // Clearing under SourceCopy writes fully transparent pixels, so no old content
            // survives in a reused bitmap.
            g.Clear(Color.Transparent);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            DrawSurface(g, new Rectangle(0, 0, Width - 1, Height - 1), TodoPx(21)); // 全平面 chrome（无时效alpha）
            if (seg) { var now = Stopwatch.GetTimestamp(); TodoV2Debug.SegAdd("full.surface", Stopwatch.GetElapsedTime(sw, now).TotalMilliseconds); sw = now; }
            DrawTodoStatic(g, p); // 冷列 + 新行 + 态源文字（ring/icons/card）
            if (seg) { var now = Stopwatch.GetTimestamp(); TodoV2Debug.SegAdd("full.static", Stopwatch.GetElapsedTime(sw, now).TotalMilliseconds); }
        }
        _todoFrame = f;
        // The key is stored only after drawing completes, so a throw during the build leaves the
        // old key and forces another rebuild.
        _todoFrameKey = key;
    }
}
