/*
 * Coordinates the note windows through static state. There is one current detail viewer plus any
 * pinned ones, one editor, a hidden pre-built "warm" viewer and a single undo toast. OpenView
 * chooses between ignoring the request, raising the existing viewer, swapping its content in
 * place, promoting the warm window or building a new one. OpenEditor first closes the viewer or
 * keeps it for a morph, and SetDone, ShowUndo and UndoLast handle completing a to-do and undoing
 * it. The warm and idle timers are WinForms timers, so their ticks run on the UI thread.
 */
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>笔记编排：一窗一笔记；撤销 toast 单例。</summary>
internal static class NoteWindows
{
    /// <summary>
    /// When set, new viewers are placed at -6000,-6000, away from every screen.
    /// </summary>
    public static bool DebugOffscreen;
    static NoteUndoToast? _toast;
    public static int DebugFailNav;
    /// <summary>
    /// _lastViewId and _lastViewTick hold the item and time of the last accepted OpenView and drive
    /// the 400 ms double-press filter.
    /// </summary>
    static string? _lastViewId;
    static long _lastViewTick;
    static NoteViewerWindow? _warm;

    public static NoteViewerWindow? ViewerNow { get; set; }
    public static NoteEditorWindow? EditorNow { get; set; }
    public static string? PendingFlash { get; set; }
    public static TileCustomItem? LastCompleted { get; private set; }
    /// <summary>
    /// Returns the pending flash and clears it, so each flash is taken only once.
    /// </summary>
    public static string? TakeFlash() { var f = PendingFlash; PendingFlash = null; return f; }

    /// <summary>延后 ms 毫秒（至少 100ms）预建一个静默的详情窗；重复调用会重新计时。</summary>
    public static void ScheduleWarm(int ms)
    {
        try
        {
            // The previous timer is stopped and disposed, so a new call restarts the countdown
            // instead of adding a second timer.
            _warmT?.Stop();
            ((System.ComponentModel.Component?)_warmT)?.Dispose();
            _warmT = new System.Windows.Forms.Timer { Interval = Math.Max(100, ms) };
            // A one-shot timer: it stops itself before TryWarm runs.
            _warmT.Tick += (_, _) => { _warmT?.Stop(); TryWarm(); };
            _warmT.Start();
        }
        catch (Exception ex) { NoteStore.Log("viewer warm schedule error " + ex.Message); }
    }
    static void TryWarm()
    {
        try
        {
            // Builds nothing while a warm window or a live viewer exists, when there is no home
            // tile, or when the home tile holds only events.
            if (_warm != null && _warm.IsAlive) return;
            if (ViewerNow != null && ViewerNow.IsAlive) return;
            var t = NoteStore.HomeTile(); if (t == null) return;
            var it = t.Config.Items.FirstOrDefault(i => !i.IsEvent());
            if (it == null) return;
            (_warm = new NoteViewerWindow(it, NoteStore.TileOf(it), null, true, null, null)).Show();   // 静默建窗，页面预先加载
            // Starts the idle countdown that releases an unused warm window after 10 minutes.
            ArmWarmIdle();
            NoteStore.Log("viewer warm created id=" + it.Id);
        }
        catch (Exception ex) { NoteStore.Log("viewer warm error " + ex.Message); }
    }

    static long _lastIntentTick;
    static System.Windows.Forms.Timer? _warmT;
    /// <summary>意图预热：500ms 内的重复调用忽略；已有预热窗只续期，没有详情窗时稍后预建一个。</summary>
    public static void WarmOnIntent()
    {
        try
        {
            var now = Environment.TickCount64;
            // Example: calls at 0 ms and 300 ms: the second is ignored; a call at 600 ms is
            // handled. An existing warm window only has its idle timer renewed, and a pending
            // schedule is left running.
            if (now - _lastIntentTick < 500) return;
            _lastIntentTick = now;
            if (_warm != null && _warm.IsAlive) { ArmWarmIdle(); return; }
            if (ViewerNow != null && ViewerNow.IsAlive) return;
            if (_warmT != null && _warmT.Enabled) return;   // 已在等
            ScheduleWarm(120);
        }
        catch (Exception ex) { NoteStore.Log("viewer warm intent error " + ex.Message); }
    }
    private const int WarmIdleMs = 600_000;
    static System.Windows.Forms.Timer? _warmIdleT;
    static void ArmWarmIdle()
    {
        // The idle timer is created once and reused; Stop followed by Start restarts the full
        // 600,000 ms interval.
        if (_warmIdleT == null)
        {
            var t = new System.Windows.Forms.Timer { Interval = WarmIdleMs };
            t.Tick += (_, _) => { t.Stop(); ReleaseWarm("空闲 10 分钟"); };
            _warmIdleT = t;
        }
        _warmIdleT.Stop(); _warmIdleT.Start();
    }
    internal static void ReleaseWarm(string why)
    {
        var w = _warm; if (w == null) return;
        // _warm is cleared before ForceClose, so OpenView and TryWarm no longer see the window
        // that is closing; errors while closing are ignored.
        _warm = null;
        try { if (!w.IsDisposed) w.ForceClose(); } catch { }
        NoteStore.Log("viewer warm released: " + why);
    }
    public static string DebugStats() =>
        "待办详情：预热窗=" + (_warm != null && _warm.IsAlive ? "有" : "无") + "，查看窗共 " + NoteViewerWindow.Registry.Count + " 个";

    public static void OpenView(TileCustomItem item, TileWindow? tile, Rectangle? row, bool quiet = false, Rectangle? panel = null, Rectangle? morphFrom = null, bool persistRect = false, Rectangle? panelOverride = null)
    {
        // panelOverride, when given, replaces panel.
        panel = panelOverride ?? panel;
        var now = Environment.TickCount64;
        var existing = ViewerNow;
        bool viewerAlive = existing != null && existing.IsAlive;
        // 防双击：同一项目 400ms 内的第二次请求直接丢弃
        if (viewerAlive && item.Id == _lastViewId && now - _lastViewTick < 400)
        {
            NoteStore.Log("viewer dedupe double-press id=" + item.Id + " handle=0x" + existing!.Handle.ToInt64().ToString("X"));
            return;
        }
        _lastViewId = item.Id; _lastViewTick = now;
        // Quiet requests never count as the same item.
        bool sameItem = viewerAlive && !quiet && existing!.ItemId == item.Id;
        if (sameItem)
        {
            // 已打开则提到前台；仍在打开动画中则忽略这次点击
            if (existing!.IsOpened) { existing.BringToFrontReliably(); NoteStore.Log("viewer same item -> bring front id=" + item.Id); return; }
            NoteStore.Log("viewer same item still opening, ignore click id=" + item.Id);
            return;
        }
        // 同窗口换内容：详情窗原地换内容，复用已有的 WebView2 实例。
        // morph 形变路径不复用。
        if (viewerAlive && existing!.CanReuse(quiet) && !morphFrom.HasValue)
        {
            existing.SwitchTo(item, row, panel, tile);
            return;
        }
        NoteViewerWindow? v;
        // 预热窗已就绪：关掉其它未固定的详情窗，把预热窗提升为当前详情窗
        if (!quiet && !morphFrom.HasValue && _warm != null && _warm.IsAlive && _warm.PageReady)
        {
            var w = _warm; _warm = null;
            foreach (var o in new List<NoteViewerWindow>(NoteViewerWindow.Registry))
                if (o != w && !o.Pinned) o.ForceClose();
            ViewerNow = w;
            w.PromoteWarm(item, row, panel, tile ?? NoteStore.TileOf(item));
            return;
        }
        // 否则关掉所有未固定的详情窗并新建
        KillAllViewers();
        v = new NoteViewerWindow(item, tile ?? NoteStore.TileOf(item), row, quiet, panel, morphFrom, persistRect);
        ViewerNow = v;
        if (DebugOffscreen) v.Location = new Point(-6000, -6000);
        v.Show();
        NoteStore.Log("viewer created id=" + item.Id + " handle=0x" + v.Handle.ToInt64().ToString("X") + " quiet=" + quiet);
    }
    public static void KillAllViewers()
    {
        ViewerNow = null;
        foreach (var v in new List<NoteViewerWindow>(NoteViewerWindow.Registry))
            if (!v.Pinned) v.ForceClose();
    }
    internal static void KillViewer(NoteViewerWindow v) => v.ForceClose();
    public static void OpenEditor(TileCustomItem item, TileWindow? tile, bool isNew, Rectangle? source, bool persistRect, Rectangle? anchor, bool returnToView)
        => OpenEditor(item, tile, isNew, source, false, anchor, returnToView, persistRect: persistRect);
    public static void OpenEditor(TileCustomItem item, TileWindow? tile, bool isNew = false, Rectangle? source = null, bool quiet = false, Rectangle? anchor = null, bool returnToView = true, bool morph = false, Action? onClosed = null, Rectangle? viewRow = null, Rectangle? viewPanel = null, bool persistRect = false)
    {
        // morph：详情窗先留着，编辑器就绪后再淡出关闭
        NoteViewerWindow? fadeLater = null;
        // With morph and a current viewer, that viewer is detached and faded out through
        // ReadyToShow once the editor is ready. Otherwise all unpinned viewers close right away.
        if (morph && ViewerNow is { } v) { ViewerNow = null; fadeLater = v; }
        else CloseView();
        // Only one editor exists at a time; the previous one is closed first.
        CloseEditor();
        // For a morph, anchor also serves as the rectangle the editor grows from.
        EditorNow = new NoteEditorWindow(item, tile ?? NoteStore.TileOf(item), isNew, source, quiet, anchor, returnToView,
            morph ? anchor : null, onClosed, viewRow, viewPanel, persistRect) { ReadyToShow = fadeLater == null ? null
            : (Action)(() => { if (!fadeLater.IsDisposed) fadeLater.FadeOutAndClose(); }) };
        EditorNow.Show();
    }
    /// <summary>
    /// Starts a new item with a fresh id, UTC creation time, the default tag and colour on the home
    /// tile, and opens the editor in new-item mode.
    /// </summary>
    public static void OpenNew(Rectangle? source = null) => OpenEditor(new TileCustomItem { Id = Guid.NewGuid().ToString("N"), Title = "", CreatedAt = DateTime.UtcNow, Tag = "今日要事", PriorityColor = "#00DCA0" }, NoteStore.HomeTile(), true, source);

    public static void CloseView() => KillAllViewers();
    public static void CloseEditor()
    {
        // EditorNow is cleared before Close, so code running during the close no longer sees the
        // closing editor as current.
        var e = EditorNow; EditorNow = null;
        if (e != null && !e.IsDisposed) e.Close();
    }

    /// <summary>在列表里直接打钩完成 / 撤销。重复待办完成即推进到下一次。</summary>
    internal static void SetDone(TileCustomItem item, bool done)
    {
        // A repeating to-do is advanced and saved instead of being marked complete, and the method
        // returns before IsCompleted is touched.
        if (done && TodoRepeat.AdvanceIfRepeating(item, DateTime.Now)) { NoteStore.Persist(item); NoteStore.Log("repeat advance " + item.Id); return; }
        // Unchecking clears CompletedAt as well.
        item.IsCompleted = done; item.CompletedAt = done ? DateTime.UtcNow : null;
        NoteStore.Persist(item); NoteStore.Log((done ? "complete " : "uncomplete ") + item.Id);
    }
    public static void ShowUndo(TileCustomItem item, Rectangle? near)
    {
        // Only the most recent item can be undone; each call replaces the earlier toast and its
        // target.
        LastCompleted = item;
        try { _toast?.Close(); } catch { }
        (_toast = new NoteUndoToast(near)).Show();
    }
    public static void UndoLast()
    {
        var it = LastCompleted; if (it == null) return;
        // Undo goes through SetDone(false), which only clears the completed flag and time.
        SetDone(it, false); LastCompleted = null;
        try { _toast?.Close(); } catch { }
        _toast = null;
    }
}

/// <summary>完成后的撤销提示：显示 5 秒后自动关闭，点击即撤销。</summary>
internal sealed class NoteUndoToast : Form
{
    /// <summary>
    /// The toast appears without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    readonly System.Windows.Forms.Timer _life;
    public NoteUndoToast(Rectangle? near)
    {
        _life = new System.Windows.Forms.Timer { Interval = 5000 };
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        TopMost = true; BackColor = Color.FromArgb(40, 40, 42);
        Size = new Size(Scale(176), Scale(34));
        var scr = near.HasValue ? Screen.FromRectangle(near.Value).WorkingArea : Screen.PrimaryScreen!.WorkingArea;
        // With a near rectangle, the toast sits 6 px above it, but no higher than the work area's
        // top. Without one, it sits in the bottom-right of the primary screen with a 16 DIP
        // margin.
        Location = near.HasValue ? new Point(near.Value.Left, Math.Max(scr.Top, near.Value.Top - Height - 6))
            : new Point(scr.Right - Width - Scale(16), scr.Bottom - Height - Scale(16));
        var lab = new Label { Text = "已完成 · 撤销", ForeColor = Color.White, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        lab.Click += (_, __) => NoteWindows.UndoLast();
        Controls.Add(lab);
        _life.Tick += (_, __) => { _life.Stop(); Close(); };
        _life.Start();
    }
    /// <summary>
    /// Converts DIPs to pixels for this window's DPI; for example, 176 at 144 DPI gives 264.
    /// </summary>
    private int Scale(double dip) => (int)Math.Round(dip * MonoDpi.Of(this) / 96.0);
    protected override void OnFormClosed(FormClosedEventArgs e) { base.OnFormClosed(e); _life.Dispose(); }
}
