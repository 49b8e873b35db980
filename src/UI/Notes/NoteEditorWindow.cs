/*
 * Hosts the note editor page in a window of 720×600 DIP. The window is centred on the anchor
 * rectangle if given, else the source rectangle, else the working area of the screen under the
 * cursor. The constructor wires the bridge callbacks for close, pin, save and completion. When the
 * page reports it has opened, the one-shot ReadyToShow callback runs and focus then moves into the
 * page. On close it clears the shared NoteWindows.EditorNow slot if it still points here and runs
 * the caller's callback. It may then reopen the view window at the editor's last bounds.
 */
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 待办详情编辑（editor.html）：Markdown 正文、草稿、模板、插图 / 视频 / 文件、截图都经 NoteBridge 落到 NoteStore。
/// 从详情窗转来时从详情窗的位置形变过来（就绪后通过 ReadyToShow 让旧详情窗淡出），关掉后回到详情窗。
/// </summary>
internal sealed class NoteEditorWindow : NoteWindowBase
{
    private const int WidthDip = 720, HeightDip = 600;

    private readonly bool _returnToView;
    private readonly Action? _onClosed;
    private readonly Rectangle? _viewRow, _viewPanel;
    private readonly bool _fromView;

    /// <summary>编辑页就绪、即将淡入时调用一次（形变打开时用来收掉原来的详情窗）。</summary>
    public Action? ReadyToShow { get; set; }

    public NoteEditorWindow(TileCustomItem item, TileWindow? tile, bool isNew, Rectangle? source, bool quiet, Rectangle? anchor,
        bool returnToView, Rectangle? morphFrom, Action? onClosed, Rectangle? viewRow, Rectangle? viewPanel, bool persist = false)
        : base(item, tile, true, isNew, quiet, persist)
    {
        _returnToView = returnToView;
        _onClosed = onClosed;
        _viewRow = viewRow;
        _viewPanel = viewPanel;
        // Any one of the three view rectangles counts as having come from the view window, and
        // this flag gates the return to the view on close.
        _fromView = morphFrom.HasValue || viewRow.HasValue || viewPanel.HasValue;
        var size = new Size(S(WidthDip), S(HeightDip));
        Bounds = CenterOn(anchor ?? source ?? Screen.FromPoint(Cursor.Position).WorkingArea, size);
        MorphFrom(morphFrom ?? source);
        // The pin callback flips TopMost, so each request alternates between pinned and unpinned.
        Bridge.CloseRequested = Close;
        Bridge.PinRequested = () => TopMost = !TopMost;
        Bridge.Saved = OnSaved;
        Bridge.CompleteRequested = done => { NoteWindows.SetDone(_item, done); TodoCenterWindow.Current?.Reload(); };
        LoadPage("editor.html");
    }

    protected override void OnOpened()
    {
        // The callback is cleared before it is invoked, so it runs at most once even if the page
        // reports opened again.
        var r = ReadyToShow;
        ReadyToShow = null;
        r?.Invoke();
        WebView.FocusPage();
    }

    private void OnSaved(bool wasNew, bool empty)
    {
        Text = string.IsNullOrEmpty(_item.Title) ? "待办详情" : _item.Title;
        _tile ??= NoteStore.TileOf(_item);
        TodoCenterWindow.Current?.Reload();
        NoteStore.Log($"editor saved {_item.Id} new={wasNew} empty={empty}");
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // Clears the slot only when it still holds this window, so a newer editor that replaced it
        // is not dropped.
        if (ReferenceEquals(NoteWindows.EditorNow, this)) NoteWindows.EditorNow = null;
        NoteStore.Log("editor closed id=" + _item.Id);
        _onClosed?.Invoke();
        // 从详情窗进来的，关掉后回到详情（没保存过的新建条目不在磁贴里，就不回去）
        if (_returnToView && _fromView && !Bridge.IsNew && NoteStore.FindItem(_item.Id) != null)
            NoteWindows.OpenView(_item, _tile ?? NoteStore.TileOf(_item), _viewRow, _quiet, _viewPanel, Bounds);
    }
}
