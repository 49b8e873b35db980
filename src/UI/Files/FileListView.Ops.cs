using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Peek;

namespace VelteRix.Prototype.UI.Files;

// 列表视图的操作：改名、键盘、右键菜单、拖放、外部程序，以及标签页状态。
internal sealed partial class FileListView
{
    private readonly RenameEditBox _rename;
    private string? _renamePath;
    private readonly TypeAheadState _ta = new();
    private bool _menuOpen;
    private string[] _dragOut = Array.Empty<string>();

    // ===================== 改名 =====================

    /// <summary>列表或画廊上正开着改名框。</summary>
    public bool RenameActive => _rename.Active || (GalleryShown && (_gallery?.RenameActive ?? false));

    public RenameEditBox? ActiveRenameBox => _rename.Active ? _rename : GalleryShown ? _gallery?.ActiveRenameBox : null;

    private bool GalleryShown => _gallery != null && _gallery.Visible;

    internal void EndRenameUi()
    {
        if (_rename.Active) _rename.Submit(true);
        _gallery?.EndRenameUi();
    }

    /// <summary>测试用：把文字填进打开着的改名框并回车。返回 null = 改名成功并关闭。</summary>
    public string? DebugRenameSubmit(string text)
    {
        if (_rename.Active) return _rename.DebugSubmit(text);
        if (GalleryShown && _gallery!.RenameActive) return _gallery.DebugRenameSubmit(text);
        return "没有打开的改名框";
    }

    /// <summary>右键菜单「重命名」：画廊显示时在画廊里改，否则在列表里改。</summary>
    public void BeginRenameFromMenu(string path)
    {
        if (GalleryShown) { _gallery!.BeginRenameSelected(path); return; }
        int i = IndexOfPath(path);
        if (i >= 0) BeginRenameAt(i);
    }

    private bool BeginRenameAt(int i)
    {
        if (i < 0 || i >= _shown.Count || !IsHandleCreated) return false;
        if (TestGuard.BlockFileOp(this, _dir, "改名")) return false;
        var en = _shown[i];
        try
        {
            EnsureVisible(i);
            var r = GetItemRect(i, ItemBoundsPortion.Label);
            int h = Math.Max(_rename.PreferredHeight, S(22));
            Rectangle box;
            if (View == View.Details)
            {
                int x = r.X + S(30);
                box = new Rectangle(x, r.Y + (r.Height - h) / 2, Math.Max(S(120), Columns[0].Width - S(34)), h);
            }
            else box = new Rectangle(r.X, r.Y, Math.Max(S(120), r.Width), h);
            _renamePath = en.FullPath;
            _rename.Begin(this, box, en.Name, en.IsDirectory);
            Invalidate();
            return true;
        }
        catch { _renamePath = null; return false; }
    }

    /// <summary>系统的原地改名（慢速两次单击 / BeginEdit）一律转成统一的改名框。</summary>
    protected override void OnBeforeLabelEdit(LabelEditEventArgs e)
    {
        e.CancelEdit = true;
        int i = e.Item;
        if (IsHandleCreated) BeginInvoke(new Action(() => BeginRenameAt(i)));
    }

    /// <summary>改名提交：校验 → 测试护栏 → 落盘。搜索结果里原地换成新路径，普通列表刷新后选中新名字。返回 null = 成功。</summary>
    public string? TryRenamePath(string path, string text)
    {
        var err = ColumnLogic.CheckNewName(path, text, p => File.Exists(p) || Directory.Exists(p));
        if (err != null) return err;
        string name = text.Trim();
        if (string.Equals(name, Path.GetFileName(path.TrimEnd('\\', '/')), StringComparison.Ordinal)) return null;
        string folder = Path.GetDirectoryName(path.TrimEnd('\\', '/')) ?? _dir;
        if (TestGuard.BlockFileOp(this, folder, "改名 " + Path.GetFileName(path))) return null;
        if (!FileOps.Rename(path, name, out var newPath)) return "改不了这个名字（可能被占用或没有权限）";
        if (SearchModeNow)
        {
            int k = _all.FindIndex(e => string.Equals(e.FullPath, path, StringComparison.OrdinalIgnoreCase));
            if (k >= 0)
            {
                var old = _all[k];
                _all[k] = new FileEntry(newPath, Path.GetFileName(newPath), old.Length, old.LastWriteTime, old.IsDirectory, old.Attributes)
                { IconIndex = old.IconIndex, TypeName = old.TypeName };
            }
            _pendingSelect = new List<string> { newPath };
            _pendingUntil = Environment.TickCount64 + 15000;
            Rebuild();
            _pendingSelect.Clear();
        }
        else Load(_dir, newPath, keepSelection: false);
        return null;
    }

    /// <summary>改名失败等一句话提示：交给窗口的状态栏。</summary>
    public void ReportStatus(string msg) => StatusMessage?.Invoke(msg);

    /// <summary>新建文件夹，读回来后选中它并直接进入改名。</summary>
    public void CreateNewFolder()
    {
        if (SearchModeNow || string.IsNullOrEmpty(_dir) || !Directory.Exists(_dir)) return;
        if (TestGuard.BlockFileOp(this, _dir, "新建文件夹")) return;
        string made = FileOps.CreateFolder(_dir);
        if (string.IsNullOrEmpty(made)) return;
        void OnDone(long _)
        {
            ListingDone -= OnDone;
            if (IsDisposed) return;
            SelectItemByPath(made);
            BeginInvoke(new Action(() => BeginRenameFromMenu(made)));
        }
        ListingDone += OnDone;
        Load(_dir, made, keepSelection: false);
    }

    // ===================== 键盘 =====================

    protected override bool IsInputKey(Keys keyData)
    {
        var k = keyData & Keys.KeyCode;
        if (k == Keys.Enter || k == Keys.Space || k == Keys.Back || (k >= Keys.PageUp && k <= Keys.Down)) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_rename.Active) { base.OnKeyDown(e); return; }
        HandleKey(e);
        if (!e.Handled) base.OnKeyDown(e);
    }

    /// <summary>列表和画廊共用的键：打开、改名、删除、剪贴板、撤销、全选、刷新、预览、菜单。</summary>
    public void HandleKey(KeyEventArgs e)
    {
        bool ctrl = e.Control;
        switch (e.KeyCode)
        {
            case Keys.Enter when !ctrl: ActivateSelected(); break;
            case Keys.F2:
                {
                    var first = GetSelectedEntries().FirstOrDefault();
                    if (first != null) BeginRenameFromMenu(first.FullPath);
                    break;
                }
            case Keys.Delete: DeleteSelected(); break;
            case Keys.F5: RefreshNow(); break;
            case Keys.Space when !ctrl:
                if (_ta.Typing) return;
                {
                    var f = FocusedPath() ?? GetSelectedEntries().FirstOrDefault()?.FullPath;
                    if (f != null) RequestPreview(f);
                }
                break;
            case Keys.Apps:
            case Keys.F10 when e.Shift && !ctrl:
                {
                    var en = GetSelectedEntries().FirstOrDefault();
                    int i = en == null ? -1 : IndexOfPath(en.FullPath);
                    var pt = i >= 0 && View == View.Details ? GetItemRect(i).Location : new Point(S(24), S(24));
                    ShowContextMenu(PointToScreen(new Point(pt.X + S(24), pt.Y + S(12))), en);
                    break;
                }
            case Keys.A when ctrl:
                try { for (int i = 0; i < VirtualListSize; i++) SelectedIndices.Add(i); } catch { }
                NotifySelectionChanged();
                _gallery?.SyncFromList();
                break;
            case Keys.C when ctrl && e.Shift:
                {
                    var paths = GetSelectedEntries().Select(x => x.FullPath).DefaultIfEmpty(_dir);
                    if (!TestGuard.Block(this, "复制路径（剪贴板）")) { try { Clipboard.SetText(string.Join(Environment.NewLine, paths)); ReportStatus("已复制路径"); } catch { } }
                    break;
                }
            case Keys.C when ctrl: CopySelected(false); break;
            case Keys.X when ctrl: CopySelected(true); break;
            case Keys.V when ctrl:
                if (SearchModeNow || TestGuard.BlockFileOp(this, _dir, "粘贴") || !FileOps.CanPaste()) break;
                FileOps.PasteFromClipboard(_dir, onDone: () => PostUi(RefreshNow));
                break;
            case Keys.Z when ctrl:
                if (TestGuard.Block(this, "Ctrl+Z 撤销") || !FileOps.CanUndo) break;
                FileOps.UndoBatch(out var msg);
                ReportStatus(msg);
                RefreshNow();
                break;
            default: return;
        }
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled || _rename.Active || PreviewActive) return;
        if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0 || !_ta.Accepts(e.KeyChar)) return;
        int cur = FocusedItem?.Index ?? -1;
        int hit = _ta.Next(_shown.Count, i => _shown[i].Name, cur, e.KeyChar);
        if (hit >= 0) SelectItemByPath(_shown[hit].FullPath);
        e.Handled = true;
    }

    /// <summary>回车 / 双击：选中的第一个是文件夹就进去；否则逐个打开选中的文件。</summary>
    public void ActivateSelected()
    {
        var sel = GetSelectedEntries();
        if (sel.Count == 0 && FocusedItem is { } f && f.Index < _shown.Count) sel.Add(_shown[f.Index]);
        if (sel.Count == 0) return;
        if (sel[0].IsDirectory) { NavigateRequested?.Invoke(sel[0].FullPath); return; }
        foreach (var en in sel.Where(x => !x.IsDirectory)) OpenFileRequested?.Invoke(en.FullPath);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && HitTest(e.Location).Item != null) ActivateSelected();
    }

    /// <summary>空格预览：列表里能预览的文件排成一列，从 path 开始看。</summary>
    public void RequestPreview(string path)
    {
        var files = _shown.Where(x => PreviewKind.IsOpenable(x.FullPath)).Select(x => x.FullPath).ToList();
        int i = files.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) PreviewRequested?.Invoke(files, i);
    }

    private void CopySelected(bool cut)
    {
        var paths = GetSelectedEntries().Select(x => x.FullPath).ToList();
        if (paths.Count == 0 || TestGuard.Block(this, (cut ? "剪切" : "复制") + "（剪贴板）")) return;
        FileOps.CopyToClipboard(paths, cut);
        ReportStatus($"已{(cut ? "剪切" : "复制")} {paths.Count} 项");
    }

    private void DeleteSelected()
    {
        var paths = GetSelectedEntries().Select(x => x.FullPath).ToList();
        if (paths.Count == 0 || TestGuard.BlockFileOp(this, _dir, "移到回收站（Delete）")) return;
        FileOps.DeleteToRecycleBin(paths, () => PostUi(() =>
        {
            if (SearchModeNow) { _all.RemoveAll(x => !File.Exists(x.FullPath) && !Directory.Exists(x.FullPath)); Rebuild(); }
            else RefreshNow();
        }));
        ReportStatus($"已把 {paths.Count} 项移到回收站，Ctrl+Z 可还原");
    }

    // ===================== 右键菜单 =====================

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Right) return;
        var hit = HitTest(e.Location).Item;
        FileEntry? en = hit != null && hit.Index < _shown.Count ? _shown[hit.Index] : null;
        ShowContextMenu(PointToScreen(e.Location), en);
    }

    /// <summary>在屏幕坐标 pt 弹菜单：entry 为空是空白处菜单，否则先把它选上再弹项菜单。</summary>
    public void ShowContextMenu(Point pt, FileEntry? entry)
    {
        if (entry == null)
        {
            FilesContextMenu.ShowForBackground(CreateMenuHost(Array.Empty<string>()), pt);
            return;
        }
        var sel = GetSelectedEntries();
        if (!sel.Any(x => string.Equals(x.FullPath, entry.FullPath, StringComparison.OrdinalIgnoreCase)))
        {
            SelectItemByPath(entry.FullPath);
            sel = new List<FileEntry> { entry };
        }
        FilesContextMenu.ShowForItems(CreateMenuHost(sel.Select(x => x.FullPath).ToList()), pt, entry.FullPath);
    }

    public IFilesMenuHost CreateMenuHost(IReadOnlyList<string> paths) => new MenuHost(this, paths);

    private sealed class MenuHost : IFilesMenuHost
    {
        private readonly FileListView _v;
        private readonly IReadOnlyList<string> _paths;
        public MenuHost(FileListView v, IReadOnlyList<string> paths) { _v = v; _paths = paths; }

        public Control Owner => _v;
        public string? CurrentFolder => _v._dir;
        public IReadOnlyList<string> SelectedPaths => _paths;
        public bool IsTestInstance => TestGuard.IsTest(_v);
        public bool IsSearchMode => _v.SearchModeNow;
        // 列表没有「兄弟栏」：不出「移到 / 复制到」子菜单。
        public IReadOnlyList<(string path, string title)>? SiblingFolders => null;
        public void OpenPaths(IReadOnlyList<string> paths)
        {
            if (paths.Count == 0) return;
            if (Directory.Exists(paths[0])) { _v.NavigateRequested?.Invoke(paths[0]); return; }
            foreach (var p in paths.Where(p => !Directory.Exists(p))) _v.OpenFileRequested?.Invoke(p);
        }
        public void OpenInNewTab(string folder) => _v.OpenInNewTabRequested?.Invoke(folder);
        public void BeginRename(string path)
        {
            // 等菜单收起、焦点回来后再开改名框。
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += (_, _) => { t.Stop(); t.Dispose(); if (!_v.IsDisposed) _v.BeginRenameFromMenu(path); };
            t.Start();
        }
        public void NewFolder() => _v.CreateNewFolder();
        public void RefreshAfterChange() => _v.PostUi(_v.RefreshNow);
        public void Status(string message) => _v.ReportStatus(message);
        public void MoveTo(string folder) { }
        public void CopyTo(string folder) { }
        public void AfterTagChange() { _v.Invalidate(); _v._gallery?.Invalidate(); }
        public void AfterNewItem(string newPath)
        {
            _v._pendingSelect = new List<string> { newPath };
            _v._pendingUntil = Environment.TickCount64 + 15000;
            _v.PostUi(() => _v.Load(_v._dir, newPath, keepSelection: false));
        }
        public void BeforeShellMenu() => _v._menuOpen = true;
        public void AfterShellMenu() { _v._menuOpen = false; _v.PostUi(_v.RefreshNow); }

        /// <summary>空白处菜单里的「查看方式 ▸」（图标 / 列表 / 整行排满）和「排序方式 ▸」。</summary>
        public bool AddViewSortItems(ZenithContextMenuStrip menu)
        {
            var view = new ToolStripMenuItem("查看方式");
            view.DropDownItems.Add(new ToolStripMenuItem("图标", null, (_, _) => { _v.SetJustified(false); _v.SetViewMode(View.LargeIcon); }) { Checked = _v.View == View.LargeIcon && !_v.JustifiedOn });
            view.DropDownItems.Add(new ToolStripMenuItem("整行排满", null, (_, _) => { _v.SetJustified(true); _v.SetViewMode(View.LargeIcon); }) { Checked = _v.View == View.LargeIcon && _v.JustifiedOn });
            view.DropDownItems.Add(new ToolStripMenuItem("列表", null, (_, _) => _v.SetViewMode(View.Details)) { Checked = _v.View == View.Details });
            var sort = new ToolStripMenuItem("排序方式");
            for (int i = 0; i < ColumnTitles.Length; i++)
            {
                int col = i;
                sort.DropDownItems.Add(new ToolStripMenuItem(ColumnTitles[i], null, (_, _) => _v.SortBy(col, _v._sortAsc)) { Checked = _v._sortCol == i });
            }
            sort.DropDownItems.Add(new ToolStripSeparator());
            sort.DropDownItems.Add(new ToolStripMenuItem("升序", null, (_, _) => _v.SortBy(_v._sortCol, true)) { Checked = _v._sortAsc });
            sort.DropDownItems.Add(new ToolStripMenuItem("降序", null, (_, _) => _v.SortBy(_v._sortCol, false)) { Checked = !_v._sortAsc });
            menu.Items.Add(view);
            menu.Items.Add(sort);
            return true;
        }
    }

    // ===================== 拖放 =====================

    protected override void OnItemDrag(ItemDragEventArgs e)
    {
        base.OnItemDrag(e);
        if (e.Button == MouseButtons.Left) StartFileDrag();
    }

    /// <summary>把选中项作为真实文件拖出去（资源管理器、桌面、别的程序都接得住）。</summary>
    public void StartFileDrag()
    {
        var files = GetSelectedEntries().Select(x => x.FullPath).ToArray();
        if (files.Length == 0 || TestGuard.Block(this, "拖出文件（DoDragDrop）")) return;
        var data = new DataObject(DataFormats.FileDrop, files);
        data.SetData("Preferred DropEffect", new MemoryStream(new byte[] { 5, 0, 0, 0 }));
        _dragOut = files;
        try { DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); }
        catch (Exception) { }
        finally
        {
            _dragOut = Array.Empty<string>();
            DragLeaveAt();
            _reloadTimer.Stop(); _reloadTimer.Start();
        }
    }

    private int IndexAtScreen(Point screen)
    {
        var hit = HitTest(PointToClient(screen)).Item;
        return hit != null && hit.Index < _shown.Count ? hit.Index : -1;
    }

    protected override void OnDragEnter(DragEventArgs e) { base.OnDragEnter(e); DragOverAt(e, IndexAtScreen(new Point(e.X, e.Y))); }
    protected override void OnDragOver(DragEventArgs e) { base.OnDragOver(e); DragOverAt(e, IndexAtScreen(new Point(e.X, e.Y))); }
    protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); DragLeaveAt(); }
    protected override void OnDragDrop(DragEventArgs e) { base.OnDragDrop(e); DropFiles(e); }

    /// <summary>落点：悬停在（不是被拖着的）文件夹上就是那个文件夹，否则是当前文件夹。</summary>
    private string? DropTarget(int idx, out int folderIdx)
    {
        folderIdx = -1;
        if (idx >= 0 && idx < _shown.Count && _shown[idx].IsDirectory
            && !_dragOut.Any(s => string.Equals(s, _shown[idx].FullPath, StringComparison.OrdinalIgnoreCase)))
        {
            folderIdx = idx;
            return _shown[idx].FullPath;
        }
        return SearchModeNow || string.IsNullOrEmpty(_dir) ? null : _dir;
    }

    private DragDropEffects EffectFor(DragEventArgs e, string? target)
    {
        var files = FileDropRules.GetFiles(e.Data);
        if (string.IsNullOrEmpty(target) || files == null || files.Length == 0) return DragDropEffects.None;
        var d = FileDropRules.Decide(e, target) & e.AllowedEffect;
        if (d == DragDropEffects.None && (e.AllowedEffect & DragDropEffects.Copy) != 0) d = DragDropEffects.Copy;
        if (d == DragDropEffects.None) return d;
        return FolderPeekWindow.EffectiveSources(files, target!, d == DragDropEffects.Move).Count > 0 ? d : DragDropEffects.None;
    }

    /// <summary>拖动经过第 idx 项（-1 = 空白处）：定效果、标出落点文件夹。</summary>
    public void DragOverAt(DragEventArgs e, int idx)
    {
        var tgt = DropTarget(idx, out int fi);
        var eff = EffectFor(e, tgt);
        e.Effect = eff;
        int hover = eff == DragDropEffects.None ? -1 : fi;
        if (hover != DropHoverIndex) { DropHoverIndex = hover; Invalidate(); _gallery?.Invalidate(); }
    }

    public void DragLeaveAt()
    {
        if (DropHoverIndex == -1) return;
        DropHoverIndex = -1;
        Invalidate();
        _gallery?.Invalidate();
    }

    /// <summary>落地：落点当场再判一次，复制或移动后刷新，并把入栈数交给窗口出结果岛。</summary>
    public void DropFiles(DragEventArgs e)
    {
        int idx = DropHoverIndex;
        var tgt = DropTarget(idx, out _);
        var eff = EffectFor(e, tgt);
        var files = FileDropRules.GetFiles(e.Data);
        DragLeaveAt();
        if (tgt == null || eff == DragDropEffects.None || files == null || !Directory.Exists(tgt)) return;
        if (TestGuard.BlockFileOp(this, tgt, "拖放")) return;
        bool move = eff == DragDropEffects.Move;
        var srcs = FolderPeekWindow.EffectiveSources(files, tgt, move);
        if (srcs.Count == 0) return;
        e.Effect = eff;
        int before = FileOps.UndoStackCount;
        Action done = () => PostUi(() =>
        {
            RefreshNow();
            FilesDropped?.Invoke(Math.Max(0, FileOps.UndoStackCount - before), tgt, move);
        });
        if (move) FileOps.Move(srcs, tgt, done);
        else FileOps.Copy(srcs, tgt, done);
    }

    // ===================== 标签页状态 =====================

    internal FileTabViewState CaptureState()
    {
        var s = new FileTabViewState { Folder = _dir, ViewKind = "list" };
        s.Selected.AddRange(GetSelectedEntries().Select(x => x.FullPath));
        s.Focused = FocusedPath();
        try { if (TopItem != null && TopItem.Index < _shown.Count) s.TopItemPath = _shown[TopItem.Index].FullPath; } catch { }
        return s;
    }

    /// <summary>切回标签页：选中（只恢复还对得上的项）、焦点和最上面那一项。</summary>
    internal void RestoreState(FileTabViewState s)
    {
        if (s == null || s.ViewKind != "list") return;
        try
        {
            SelectedIndices.Clear();
            foreach (var p in s.Selected) { int i = IndexOfPath(p); if (i >= 0) SelectedIndices.Add(i); }
            int fi = IndexOfPath(s.Focused);
            if (fi >= 0) FocusedItem = Items[fi];
            int ti = IndexOfPath(s.TopItemPath);
            if (ti >= 0) { EnsureVisible(Math.Min(VirtualListSize - 1, ti + Math.Max(0, ClientSize.Height / Math.Max(1, S(RowDip)) - 2))); TopItem = Items[ti]; }
        }
        catch { }
        NotifySelectionChanged();
        _gallery?.SyncFromList();
    }

    // ===================== 外部程序 =====================

    private static string? _codeExe;
    private static bool _codeProbed;

    private static string? CodeExe()
    {
        if (_codeProbed) return _codeExe;
        _codeProbed = true;
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Microsoft VS Code", "Code.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft VS Code", "Code.exe"),
        };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (dir.Length > 0) candidates.Add(Path.Combine(dir.Trim(), "code.cmd"));
        _codeExe = candidates.FirstOrDefault(File.Exists);
        return _codeExe;
    }

    public static bool IsVsCodeInstalled() => CodeExe() != null;

    public static void OpenInVsCode(string path)
    {
        var exe = CodeExe();
        if (exe == null) return;
        try { Process.Start(new ProcessStartInfo(exe, "\"" + path + "\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden }); } catch { }
    }

    public static void OpenTerminal(string? folder) => TerminalLauncher.Open(folder, admin: false);

    public static void OpenTerminalAdmin(string? folder) => TerminalLauncher.Open(folder, admin: true);

    /// <summary>「打开方式…」：系统的选择程序对话框。</summary>
    public static void OpenWithDialog(string path)
    {
        try { Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = false }); } catch { }
    }

    /// <summary>
    /// 设置里的自定义命令（「标题|命令」的命令那段）：在目标所在文件夹开一个命令行跑它。
    /// 命令里 {path} 换成目标全路径、{dir} 换成文件夹、{name} 换成名字。
    /// </summary>
    public static void ExecuteCustomCommand(string template, string? path)
    {
        if (string.IsNullOrWhiteSpace(template) || string.IsNullOrEmpty(path)) return;
        string folder = Directory.Exists(path) ? path! : Path.GetDirectoryName(path!) ?? "";
        if (!Directory.Exists(folder)) return;
        string cmd = template.Replace("{path}", path).Replace("{dir}", folder).Replace("{name}", Path.GetFileName(path!.TrimEnd('\\', '/')));
        try { Process.Start(new ProcessStartInfo("cmd.exe", $"/K cd /d \"{folder}\" && {cmd}") { UseShellExecute = true, WorkingDirectory = folder }); } catch { }
    }

    private static readonly Dictionary<string, string> LangByExt = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = "csharp", [".js"] = "javascript", [".ts"] = "typescript", [".py"] = "python", [".json"] = "json",
        [".xml"] = "xml", [".html"] = "html", [".htm"] = "html", [".css"] = "css", [".md"] = "markdown", [".sql"] = "sql",
        [".sh"] = "bash", [".ps1"] = "powershell", [".bat"] = "bat", [".cmd"] = "bat", [".yaml"] = "yaml", [".yml"] = "yaml",
        [".java"] = "java", [".go"] = "go", [".rs"] = "rust", [".cpp"] = "cpp", [".c"] = "c", [".h"] = "c", [".csv"] = "csv",
    };

    /// <summary>是不是能整段复制给 AI 的文本文件（文本 / 代码 / Markdown / CSV，2 MB 以内）；langTag 是代码块的语言名。</summary>
    public static bool IsTextFile(string path, out string langTag)
    {
        langTag = "";
        try
        {
            var k = PreviewKind.Of(path);
            if (k is not (PreviewKind.Kind.Text or PreviewKind.Kind.Code or PreviewKind.Kind.Markdown or PreviewKind.Kind.Csv)) return false;
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length > 2 * 1024 * 1024) return false;
            langTag = LangByExt.TryGetValue(fi.Extension, out var l) ? l : "text";
            return true;
        }
        catch { return false; }
    }

    /// <summary>把文件内容连同文件名包成一个代码块放进剪贴板（编码按文件头猜）。</summary>
    public static void CopyFileContentForAi(string path, string langTag)
    {
        try
        {
            var head = PreviewText.ReadHead(path, 2 * 1024 * 1024, out bool partial);
            var (enc, _) = PreviewText.Sniff(head, partial);
            string text = enc.GetString(head).TrimStart('\uFEFF');
            var sb = new StringBuilder();
            sb.Append("文件：").Append(Path.GetFileName(path)).Append('\n');
            sb.Append("```").Append(langTag).Append('\n').Append(text.TrimEnd()).Append("\n```\n");
            Clipboard.SetText(sb.ToString());
        }
        catch { }
    }

    /// <summary>重命名自检（只在测试目录里动；结果写 selftest_rename.txt）。</summary>
    public static void RunRenameSelfTest() => _ = RenameSelfTest.RunAsync();
}
