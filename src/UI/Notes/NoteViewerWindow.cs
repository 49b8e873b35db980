/*
 * Shows one note read-only in a borderless WebView window beside a list row or panel, with its
 * height following the height the page reports. The constructor registers the window, places it
 * (or parks a quiet one off-screen) and wires the bridge's close, edit, pin, resize, navigate and
 * complete requests before loading the page. SwitchTo and Nav reuse the same window for another
 * item, and PromoteWarm puts a hidden pre-loaded window on screen. Losing focus fades the window
 * out unless it is pinned, persistent, quiet or focus went to a related window.
 */
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 待办详情（只读页 viewer.html）：按行与面板摆在旁边（NotePlacement），高度跟页面内容走。
/// 可以原地换一篇（SwitchTo）、上下篇翻页、固定（固定后不因失焦收起）、打勾完成、转去编辑。
/// 静默打开的是预热窗：页面先载好藏着，真要看时 PromoteWarm 直接上屏。
/// </summary>
internal sealed class NoteViewerWindow : NoteWindowBase
{
    private const int WidthDip = 420, DefaultHeightDip = 520, MinHeightDip = 200;

    /// <summary>
    /// Each viewer is added on construction and removed in OnFormClosed.
    /// </summary>
    public static readonly List<NoteViewerWindow> Registry = new();

    private Rectangle? _row, _panel;
    /// <summary>
    /// Set by the page as it opens its own menu and cleared on the next activation, so the delayed
    /// check in OnDeactivate keeps the window open while that menu has focus.
    /// </summary>
    private bool _menuOpen;

    public bool Pinned { get; private set; }
    public bool IsAlive => !IsDisposed && !Closing;

    public NoteViewerWindow(TileCustomItem item, TileWindow? tile, Rectangle? row, bool quiet, Rectangle? panel, Rectangle? morphFrom, bool persist = false)
        : base(item, tile, false, false, quiet, persist)
    {
        Registry.Add(this);
        Size = new Size(S(WidthDip), S(DefaultHeightDip));
        // A quiet window is parked far off-screen and Reveal skips it, so its page loads unseen
        // until PromoteWarm clears the quiet flag.
        if (quiet) Location = new Point(-32000, -32000);
        else Place(row, panel);
        MorphFrom(morphFrom);
        Bridge.CloseRequested = FadeOutAndClose;
        Bridge.EditRequested = OpenEditor;
        Bridge.PinRequested = TogglePin;
        Bridge.SizeChanged = FitHeight;
        Bridge.NavRequested = Nav;
        Bridge.CompleteRequested = Complete;
        Bridge.MenuOpening = () => _menuOpen = true;
        LoadPage("viewer.html");
    }

    /// <summary>调试 / 宣传以外的静默窗不复用；固定的窗也不动。</summary>
    public bool CanReuse(bool quiet) => IsAlive && !Pinned && !quiet && !_quiet && IsOpened && PageReady;

    public void ForceClose()
    {
        // Closing is set first so the pending focus-loss timer and FadeOutAndClose bail out; the
        // window closes at once with no fade.
        Closing = true;
        if (!IsDisposed) Close();
    }

    /// <summary>原地换内容，复用同一个 WebView2。</summary>
    public void SwitchTo(TileCustomItem item, Rectangle? row, Rectangle? panel, TileWindow? tile)
    {
        _item = item;
        _tile = tile ?? NoteStore.TileOf(item);
        Text = string.IsNullOrEmpty(item.Title) ? "待办详情" : item.Title;
        Bridge.SetItem(item);
        // Without new anchors the window stays where it is and only the content changes.
        if (row.HasValue || panel.HasValue) Place(row, panel);
        Bridge.SendLoad(true);
        BringToFrontReliably();
        NoteStore.Log("viewer switch id=" + item.Id);
    }

    /// <summary>预热窗转正：换上这一篇、摆到位、淡入。</summary>
    public void PromoteWarm(TileCustomItem item, Rectangle? row, Rectangle? panel, TileWindow? tile)
    {
        // Reveal returns early while _quiet is set, so it must be cleared before Reveal below.
        _quiet = false;
        _item = item;
        _tile = tile;
        Text = string.IsNullOrEmpty(item.Title) ? "待办详情" : item.Title;
        Bridge.SetItem(item);
        Place(row, panel);
        Bridge.SendLoad();
        Reveal();
        BringToFrontReliably();
        NoteStore.Log("viewer warm promoted id=" + item.Id);
    }

    private void Place(Rectangle? row, Rectangle? panel)
    {
        _row = row;
        _panel = panel;
        // Keeps the current height when there is one, so re-placing during a switch doesn't undo
        // FitHeight.
        var size = new Size(S(WidthDip), Height > 0 ? Height : S(DefaultHeightDip));
        if (row is { } r)
        {
            var work = Screen.FromRectangle(r).WorkingArea;
            var (bounds, how) = NotePlacement.Place(panel ?? r, r, size, work, S(13), S(8));
            Bounds = bounds;
            NoteStore.Log($"viewer place {how} rect={bounds}");
        }
        else Bounds = CenterOn(panel ?? Screen.FromPoint(Cursor.Position).WorkingArea, size);
    }

    /// <summary>页面报来内容高度（CSS px）：窗口高度跟着，不超过工作区的 85%。</summary>
    private void FitHeight(int cssHeight)
    {
        if (cssHeight <= 0 || IsDisposed) return;
        var wa = Screen.FromRectangle(Bounds).WorkingArea;
        // CSS pixels go through the WebView zoom and the monitor DPI, then are clamped between the
        // minimum height and 85% of the working area; e.g. 600 CSS px at zoom 1 and 144 DPI is 900
        // px, capped to 850 on a 1000 px working area.
        int h = Math.Max(S(MinHeightDip), Math.Min((int)(wa.Height * 0.85), (int)Math.Round(cssHeight * WebView.ZoomFactor * MonoDpi.Of(this) / 96.0)));
        if (h == Height) return;
        // The top stays unless the new height would pass the working-area bottom; then the window
        // moves up, but never above the working-area top.
        int top = Math.Min(Top, wa.Bottom - h);
        Bounds = new Rectangle(Left, Math.Max(wa.Top, top), Width, h);
    }

    private void TogglePin()
    {
        Pinned = !Pinned;
        TopMost = Pinned;
        WebView.Post(new { type = "pinned", on = Pinned });
        NoteStore.Log($"viewer pin {_item.Id} -> {Pinned}");
    }

    private void OpenEditor()
    {
        NoteWindows.OpenEditor(_item, _tile, false, Bounds, _quiet, Bounds, true, true, null, _row, _panel);
    }

    /// <summary>上 / 下一篇：同一磁贴里相邻的非事件条目。</summary>
    private void Nav(int dir)
    {
        var list = (_tile ?? NoteStore.TileOf(_item))?.Config.Items.Where(i => !i.IsEvent()).ToList();
        if (list == null || list.Count == 0) return;
        // If the current item is not in the list, FindIndex gives -1, so "next" lands on the first
        // item and "previous" stops.
        int i = list.FindIndex(x => x.Id == _item.Id) + Math.Sign(dir);
        if (i < 0 || i >= list.Count) return;
        SwitchTo(list[i], null, null, _tile);
    }

    private void Complete(bool done)
    {
        NoteWindows.SetDone(_item, done);
        // Only marking done offers an undo; the page then gets the item's resulting completion
        // flag and time text.
        if (done) NoteWindows.ShowUndo(_item, Bounds);
        WebView.Post(new { type = "meta", meta = new { done = _item.IsCompleted, time = NoteStore.TimeText(_item) } });
        TodoCenterWindow.Current?.Reload();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _menuOpen = false;
    }

    /// <summary>失焦收起：焦点去了自己的菜单、预览、编辑窗或自己拥有的窗口就留着。</summary>
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (Pinned || _persist || _quiet || !IsOpened || Closing) return;
        // Waits 200 ms so the newly active window is known before deciding; the timer disposes
        // itself on its single tick, and every condition is rechecked then.
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            t.Stop();
            t.Dispose();
            if (IsDisposed || Closing || Pinned || ContainsFocus) return;
            var act = ActiveForm;
            if (_menuOpen || act is TodoMenuWindow or PreviewWindow or NoteEditorWindow || act?.Owner == this) return;
            if (act is GeniusInputDialog or PrireNorEventEditorWindow) return;
            FadeOutAndClose();
        };
        t.Start();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) { e.Handled = true; FadeOutAndClose(); }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        Registry.Remove(this);
        // Cleared only if it still points here, so a newer viewer is not dropped.
        if (ReferenceEquals(NoteWindows.ViewerNow, this)) NoteWindows.ViewerNow = null;
        NoteStore.Log("viewer closed id=" + _item.Id);
    }
}
