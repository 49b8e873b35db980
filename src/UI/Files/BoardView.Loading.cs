/*
 * Loads the board's columns off the UI thread and applies them back on it. It keeps the selection
 * consistent as folders appear or vanish, and handles moves, copies and file drags in and out.
 * StartLoad bumps a generation counter, cancels the previous token and runs LoadAll on the thread
 * pool. LoadAll posts ApplyRoot once, then one ApplyColumn per subfolder, and any result whose
 * generation no longer matches _gen is dropped. A FileSystemWatcher on the root only restarts the
 * debounce timer on the UI thread, so a burst of changes becomes one reload. Selection state in
 * _sel, _selCol, _focusPath and _anchorPath is shared by the loaders, the selection helpers and
 * the host API.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.NoticeIsland;

namespace VelteRix.Prototype.UI.Files;

/// <summary>访达分栏视图：每一级目录一栏，右侧紧跟下一级。</summary>
internal sealed partial class BoardView : Control, IFilesView
{
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // 句柄创建前排队的回调（来自后台线程）在句柄就绪后补发。
        List<Action> a;
        // The queue is copied and cleared under the lock, then invoked outside it, so a background
        // thread posting at the same time never waits on the BeginInvoke calls and no callback is
        // sent twice.
        lock (_postQueue) { a = new(_postQueue); _postQueue.Clear(); }
        foreach (var f in a) BeginInvoke(f);
        // 监听不在这里启动。
        if (Visible) _poll.Start();
    }

    /// <summary>
    /// Polling runs only while the view is visible, and hiding it commits any open rename so the
    /// edit is kept.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            _poll.Start();
            // A reload that was requested while hidden is deferred until the view is shown again,
            // and it also waits until a handle exists.
            if (_reloadWhenVisible && IsHandleCreated)
            {
                _reloadWhenVisible = false;
                StartLoad(initial: false);
            }
        }
        else { _poll.Stop(); EndRename(commit: true); }
    }

    private void CancelLoad()
    {
        // Any exception from Cancel is ignored, and the field is cleared so the next StartLoad
        // creates a fresh source.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }

    private void StartLoad(bool initial = false, bool restoreSelection = true)
    {
        if (IsDisposed) return;
        // A reload after a change made through the menu does not keep the old selection; any
        // pending selection (a new item) takes its place once the columns arrive.
        if (!restoreSelection && _sel.Count > 0) { _sel.Clear(); _selCol = null; SelectionChanged?.Invoke(); }
        CancelLoad();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Each load gets a new generation, and ApplyRoot and ApplyColumn compare it with _gen. For
        // example, if loads 4 and 5 both start, late results tagged 4 are ignored once _gen is 5,
        // even if they slipped past cancellation.
        int gen = ++_gen;
        // The root is captured in a local, so the background task keeps reading the folder it was
        // started for even if _root changes meanwhile.
        string root = _root;
        // The root shows as loading on a first load or when no columns exist. Otherwise the old
        // columns stay on screen until they are replaced.
        _rootLoading = initial || _cols.Count == 0;
        _rootError = false;
        // The watcher is rebuilt for every load, so it always follows the root being loaded.
        RestartWatcher(root);
        Invalidate();
        _ = Task.Run(() => LoadAll(root, gen, token), token);
    }

    /// <summary>读一个文件夹的直接子项（枚举时即带属性）。</summary>
    private static void ReadFolder(string path, CancellationToken token,
        List<Item> dirs, List<Item> files, out bool truncated)
    {
        // truncated is set before any early return, so callers always get a defined value.
        truncated = false;
        // Hidden and system entries are skipped and inaccessible ones are ignored, so such items
        // never appear in a column. Only direct children are listed.
        var opt = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
        };

        int n = 0;
        foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", opt))
        {
            // On cancellation the lists are left partly filled and unsorted. Callers check the
            // token afterwards and discard them.
            if (token.IsCancellationRequested) return;
            // The count is taken before adding, so at most MaxItemsPerColumn items are kept. For
            // example, with a limit of 3 and 5 entries, 3 are kept and truncated is true.
            // Truncation happens before sorting, so the kept items follow enumeration order, not
            // the first names alphabetically.
            if (++n > MaxItemsPerColumn) { truncated = true; break; }
            bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
            var it = new Item { Name = info.Name, Path = info.FullName, IsDir = isDir };
            // Each optional field is read in its own try. An entry that vanishes or denies access
            // mid-enumeration is still listed, with default time, length or icon.
            try { it.Time = info.LastWriteTime; } catch { }
            if (!isDir)
            {
                try { if (info is FileInfo fi) it.Length = fi.Length; } catch { }
                // 媒体文件用缩略图，不必取文件类型图标。
                it.Media = ThumbnailCacheService.IsMediaThumbnailFile(it.Path);
                if (!it.Media)
                {
                    try { it.IconIndex = ShellIcons.GetFileIconAndType(it.Name).Item1; } catch { }
                }
            }
            (isDir ? dirs : files).Add(it);
        }

        // StrCmpLogicalW compares digit runs numerically, so "file2" sorts before "file10".
        // Folders and files are sorted separately.
        Comparison<Item> byName = (a, b) => Win32.StrCmpLogicalW(a.Name, b.Name);
        dirs.Sort(byName);
        files.Sort(byName);
    }

    /// <summary>
    /// Runs on the thread pool and never touches control state directly. Everything reaches the UI
    /// only through Post.
    /// </summary>
    private void LoadAll(string root, int gen, CancellationToken token)
    {
        var dirs = new List<Item>();
        var files = new List<Item>();
        bool trunc = false;
        try
        {
            // A missing or empty root is turned into an exception, so it takes the same error path
            // as an unreadable folder: ApplyRoot receives null lists.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                throw new DirectoryNotFoundException(root);
            ReadFolder(root, token, dirs, files, out trunc);
        }
        catch (Exception) when (token.IsCancellationRequested) { return; }
        catch { Post(() => ApplyRoot(gen, null, null, false)); return; }
        // ReadFolder can return normally with partial lists when cancelled, so the token is
        // checked again before anything is posted.
        if (token.IsCancellationRequested) return;

        // The root is posted before any child folder is read, so the column headers appear first
        // and their item lists fill in one by one.
        Post(() => ApplyRoot(gen, dirs, files, trunc));

        foreach (var d in dirs)
        {
            if (token.IsCancellationRequested) return;
            var childDirs = new List<Item>();
            var childFiles = new List<Item>();
            bool childTrunc = false;
            bool childErr = false;
            // A failure in one subfolder only marks that column as errored, and the loop continues
            // with the next folder.
            try { ReadFolder(d.Path, token, childDirs, childFiles, out childTrunc); }
            catch (Exception) when (token.IsCancellationRequested) { return; }
            catch { childErr = true; }
            if (token.IsCancellationRequested) return;
            // Within a column, child folders come before child files, and each group is already
            // sorted by name.
            var all = new List<Item>(childDirs.Count + childFiles.Count);
            all.AddRange(childDirs);
            all.AddRange(childFiles);
            // The closure runs later on the UI thread, so it captures these per-iteration locals.
            string key = d.Path;
            bool err = childErr, tt = childTrunc;
            Post(() => ApplyColumn(gen, key, all, tt, err));
        }
    }

    /// <summary>根列表到达：复用已有栏位（它们来时不带子项），只补新增、删除消失的根项。</summary>
    private void ApplyRoot(int gen, List<Item> dirs, List<Item> files, bool truncated)
    {
        // Stale generations and a disposed control ignore the result. Null lists signal that the
        // root could not be read.
        if (gen != _gen || IsDisposed) return;
        _rootLoading = false;
        // On a root error, all columns and the selection are dropped and the error state is drawn
        // instead.
        if (dirs == null || files == null)
        {
            _rootError = true;
            _cols.Clear();
            if (_sel.Count > 0) { _sel.Clear(); _selCol = null; SelectionChanged?.Invoke(); }
            Invalidate();
            return;
        }
        _rootError = false;

        // 先收集已有栏位。key 用路径。
        var old = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
        // Old columns are indexed by path, ignoring case. A folder that survives the reload keeps
        // its Column object with its items, scroll position and loaded state.
        foreach (var c in _cols) old[c.Key] = c;

        _cols.Clear();
        // Loose files in the root form one extra column keyed by the root path itself, placed
        // first. That column exists only when the root contains files.
        if (files.Count > 0)
        {
            var c = old.TryGetValue(_root, out var ex) ? ex : new Column { Key = _root };
            c.Uncat = true; c.Title = "未分类"; c.Items = files; c.Loaded = true; c.Error = false; c.Truncated = truncated;
            _cols.Add(c);
        }
        foreach (var d in dirs)
        {
            bool had = old.TryGetValue(d.Path, out var ex);
            var c = had ? ex : new Column { Key = d.Path };
            // Only a brand-new column takes a saved scroll offset from _scrollKeep. Reused columns
            // keep their current scroll position.
            if (!had) { if (_scrollKeep.TryGetValue(d.Path, out var so)) c.Scroll = so; }
            c.Uncat = false; c.Title = d.Name;
            // Items / Loaded / Error 保留上一轮的版本,新加的栏位暂为空待补。
            _cols.Add(c);
        }

        ApplySavedWidths();

        // If the folder of the selected column is gone, the column reference is cleared.
        if (_selCol != null && !_cols.Any(c => SamePath(c.Key, _selCol))) _selCol = null;
        if (_sel.Count > 0)
        {
            // 选中所在栏位被删除/重命名时，清掉悬空路径
            var keys = new HashSet<string>(_cols.Select(c => c.Key), StringComparer.OrdinalIgnoreCase);
            int before = _sel.Count;
            // A selected path survives only if its parent is still a column key. For example,
            // C:\A\x.txt is removed once folder A disappears, because C:\A is no longer a key.
            // Paths with no parent are removed too.
            _sel.RemoveWhere(p => { var par = ParentOf(p); return par == null || !keys.Contains(par); });
            if (_sel.Count != before) SelectionChanged?.Invoke();
        }
        // Scroll clamping and the pending selection run after the column set is final, so they see
        // the new list.
        ClampScroll();
        ApplyPendingSelect();
        RepositionRename();
        Invalidate();
        SelectionChanged?.Invoke();
    }

    /// <summary>单栏子项到达。</summary>
    private void ApplyColumn(int gen, string key, List<Item> items, bool truncated, bool error)
    {
        if (gen != _gen || IsDisposed) return;
        var c = ColByKey(key);
        // A result for a column that no longer exists is dropped. This happens when its folder was
        // removed between the root read and the child read.
        if (c == null) return;
        // The item list is replaced as a whole, and the new list takes ownership of the posted
        // one.
        c.Items = items; c.Loaded = true; c.Error = error; c.Truncated = truncated;
        if (_sel.Count > 0)
        {
            int before = _sel.Count;
            var present = new HashSet<string>(items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
            // Only selected paths whose parent is this column and that are missing from the new
            // items are removed. Selections in other columns are untouched.
            _sel.RemoveWhere(p => ParentOf(p) is var par && par != null && SamePath(par, key) && !present.Contains(p));
            if (_focusPath != null && ParentOf(_focusPath) is var fp && fp != null && SamePath(fp, key) && !present.Contains(_focusPath))
                _focusPath = _sel.FirstOrDefault();
            if (_anchorPath != null && ParentOf(_anchorPath) is var ap && ap != null && SamePath(ap, key) && !present.Contains(_anchorPath))
                _anchorPath = _focusPath;
            if (_sel.Count != before) SelectionChanged?.Invoke();
        }
        ClampScroll();
        ApplyPendingSelect();
        RepositionRename();
        Invalidate();
        // 加载不是选择本身变了，这里补报一次，让计数随栏位到齐更新。
        if (!IsLoading) SelectionChanged?.Invoke();
    }

    private void ApplyPendingSelect()
    {
        // _pendingSelect holds paths to select once a column shows them, and _pendingRenamePath
        // holds an item to rename once it is selected. _pendingUntil is a TickCount64 deadline.
        if (_pendingSelect.Count == 0 && _pendingRenamePath == null) return;
        // Past the deadline, both requests are dropped unclaimed. For example, a request set at
        // tick 10000 with a 5000 ms window is forgotten after 15000.
        if (Environment.TickCount64 > _pendingUntil) { _pendingSelect.Clear(); _pendingRenamePath = null; return; }

        bool cleared = false;
        foreach (var c in _cols)
        {
            // 每个期望项在这一列找到多少就选多少。
            var found = c.Items.Where(i => _pendingSelect.Any(p => SamePath(p, i.Path))).ToList();
            if (found.Count == 0) continue;
            // The old selection is cleared only when the first column with matches is found, so a
            // pass that finds nothing leaves the current selection alone.
            if (!cleared) { _sel.Clear(); cleared = true; }
            foreach (var i in found) _sel.Add(i.Path);
            _selCol = c.Key;
            _anchorPath = _focusPath = found[0].Path;
            EnsureVisible(c, found[0]);
            // Claimed paths leave the pending list, so later calls retry only the paths not yet
            // found.
            _pendingSelect.RemoveAll(p => found.Any(f => SamePath(f.Path, p)));
            SelectionChanged?.Invoke();

            if (_pendingRenamePath != null && found.Any(f => SamePath(f.Path, _pendingRenamePath)))
            {
                var target = found.First(f => SamePath(f.Path, _pendingRenamePath));
                _pendingRenamePath = null;
                var col = c;
                // Renaming starts on a later message, after this pass has finished. The column and
                // item are captured now.
                BeginInvoke(new Action(() => { if (!IsDisposed) BeginRenameItem(col, target); }));
            }
            break; // 一次只点亮一列,其余（别列刚到达,仍是旧列表）下一次重试
        }
        if (_pendingSelect.Count == 0 && _pendingRenamePath == null) return;
        // 加载完且任何列都没认领到 → 肯定无法认领了,直接清掉。
        if (!IsLoading && !_rootLoading) { _pendingSelect.Clear(); _pendingRenamePath = null; }
    }

    // ================= 监听 =================

    /// <summary>只建在当前根上；网络盘/断盘时不报错。</summary>
    private void RestartWatcher(string root)
    {
        // The old watcher is always disposed first, so an invalid root leaves no watcher at all.
        StopWatcher();
        try
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            var rr = root.TrimEnd('\\', '/');
            // Only name changes are reported: creates, deletes and renames in any subfolder. Edits
            // to file contents trigger no reload. The larger buffer holds more events before
            // overflow.
            var w = new FileSystemWatcher(root)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                IncludeSubdirectories = true,
                InternalBufferSize = 65536,
                EnableRaisingEvents = true
            };
            // The changed path is never inspected. Any change anywhere below the root reloads the
            // whole board through the debounce.
            FileSystemEventHandler h = (_, e) =>
            {
                ScheduleReload();
            };
            w.Created += h; w.Deleted += h;
            w.Renamed += (_, e) => { ScheduleReload(); };
            w.Error += (_, __) => { ScheduleReload(); }; // 溢出等
            _watcher = w;
        }
        catch { }
    }

    private void StopWatcher()
    {
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
    }

    /// <summary>
    /// Each event restarts the debounce timer, so a burst yields one reload after the burst ends.
    /// Events before the handle exists or after disposal are dropped, and any exception from
    /// BeginInvoke is ignored.
    /// </summary>
    private void ScheduleReload()
    {
        // 可能来自后台线程 → 丢到 UI 线程
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() => { _debounce.Stop(); _debounce.Start(); }));
        }
        catch { }
    }

    // ================= 交互逻辑 =================

    private void FireSelection() { SelectionChanged?.Invoke(); Invalidate(); }

    /// <summary>
    /// Makes this item the only selection, and also the anchor for later range selection.
    /// </summary>
    private void SelectOnly(Column c, Item it)
    {
        _sel.Clear(); _sel.Add(it.Path); _selCol = c.Key;
        _anchorPath = _focusPath = it.Path;
        FireSelection();
    }

    private void ToggleItem(Column c, Item it)
    {
        // When Remove returns false the item was not selected, so it is added instead. Either way
        // the item becomes anchor and focus.
        if (!_sel.Remove(it.Path)) _sel.Add(it.Path);
        _selCol = c.Key;
        _anchorPath = _focusPath = it.Path;
        FireSelection();
    }

    private void ToggleColumn(Column c)
    {
        if (c.Items.Count == 0) return;
        // If every item is already selected, all are deselected. Otherwise the missing ones are
        // added, for example 2 of 5 selected becomes all 5. Focus stays where it was when
        // deselecting.
        bool allSel = c.Items.All(i => _sel.Contains(i.Path));
        foreach (var i in c.Items) { if (allSel) _sel.Remove(i.Path); else _sel.Add(i.Path); }
        _selCol = c.Key;
        _anchorPath = c.Items[0].Path;
        _focusPath = allSel ? _focusPath : c.Items[0].Path;
        FireSelection();
    }

    /// <summary>
    /// Moves the keyboard focus without changing the selection, and scrolls the item into view.
    /// </summary>
    private void FocusOnly(Column c, Item it)
    {
        _selCol = c.Key;
        _focusPath = it.Path;
        EnsureVisible(c, it);
        Invalidate();
    }

    private static string ParentOf(string p)
    {
        // Trailing separators are trimmed first, so C:\A\ gives C:\ rather than C:\A. A drive root
        // or an invalid path gives null.
        try { return Path.GetDirectoryName(p.TrimEnd('\\', '/')); } catch { return null; }
    }

    /// <summary>
    /// a and b are indexes into the column, with b being the end that moved; b becomes the focus
    /// when it is in range. For example, a=7 and b=2 in a 5-item column select items 2 to 4 and
    /// focus item 2. keepOthers adds to the existing selection.
    /// </summary>
    private void SelectRange(Column c, int a, int b, bool keepOthers)
    {
        if (!keepOthers) _sel.Clear();
        _selCol = c.Key;
        int lo = Math.Max(0, Math.Min(a, b));
        int hi = Math.Min(c.Items.Count - 1, Math.Max(a, b));
        for (int i = lo; i <= hi; i++) _sel.Add(c.Items[i].Path);
        _focusPath = (b >= 0 && b < c.Items.Count) ? c.Items[b].Path : _focusPath;
        FireSelection();
    }

    private void ClearSelection()
    {
        // An empty selection raises no event.
        if (_sel.Count == 0) return;
        _sel.Clear();
        FireSelection();
    }

    // ===================== 宿主 API =====================

    internal IReadOnlyCollection<string> SelectionSnapshot() => GetSelectedPaths();
    /// <summary>应用一份历史选择(撤销/重做)：只保留仍然存在的项，选集和焦点一起定好。</summary>
    internal void ApplySelection(IEnumerable<string> paths, string focus)
    {
        _sel.Clear();
        // Paths that are not in any loaded column are dropped, matched ignoring case. If the
        // requested focus is missing, the first kept path in set order is used.
        var exist = new HashSet<string>(
            _cols.SelectMany(c => c.Items).Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var p in paths) if (p != null && exist.Contains(p)) _sel.Add(p);
        string f = focus != null && exist.Contains(focus) ? focus : _sel.FirstOrDefault();
        if (f != null)
        {
            var col = _cols.FirstOrDefault(c => c.Items.Any(i => SamePath(i.Path, f)));
            // When no column holds the focus path, the previous selected column is kept.
            _selCol = col?.Key ?? _selCol;
            _focusPath = _anchorPath = f;
        }
        FireSelection();
    }
    internal string FocusedPath => _focusPath;
    internal int SelectedCount => _sel.Count;
    /// <summary>
    /// Counts the columns that contain at least one selected item.
    /// </summary>
    internal int SelectedColumnCount => _cols.Count(c => c.Items.Any(i => _sel.Contains(i.Path)));
    internal int SelectedInColumn(string folder)
    {
        var c = ColByKey(folder);
        return c == null ? 0 : c.Items.Count(i => _sel.Contains(i.Path));
    }
    internal IReadOnlyList<(string Path, string Title, bool Uncat)> ColumnFolders =>
        _cols.Select(c => (c.Key, c.Title, c.Uncat)).ToList();
    internal void ClearAllSelection() => ClearSelection();

    internal void MoveSelectionTo(string folder) => TransferSelection(folder, move: true);
    internal void CopySelectionTo(string folder) => TransferSelection(folder, move: false);

    /// <summary>把选集移动或复制到目标文件夹。
    /// 目标落在源内部的源一律跳过；Move 时已在目标文件夹里的源也跳过。</summary>
    private void TransferSelection(string folder, bool move)
    {
        // If the target folder is missing, nothing happens and no message is shown.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        var srcs = EffectiveSources(GetSelectedPaths().ToArray(), folder, move);
        if (srcs.Count == 0)
        {
            ShowToast(move ? "它们本来就在这里" : "没有可以复制的项");
            return;
        }

        if (TestGuard.BlockFileOp(this, folder, move ? "移动选中项" : "复制选中项")) return;
        // The undo stack size is recorded before the operation, so the completion callback can
        // work out how many undo entries this transfer pushed.
        int undoBefore = FileOps.UndoStackCount;
        // 落地路径必须在操作前捕获:_sel 会随列表刷新被改写。
        var landed = srcs.Select(p => Path.Combine(folder, Path.GetFileName(
            p.TrimEnd('\\', '/')))).ToList();
        string name = TargetName(folder);  // 告诉用户落到哪了
        var prog = TransferProgress.Begin(this, "files_drop",
            $"正在{(move ? "移动" : "复制")} {srcs.Count} 项到「{name}」");
        if (move) FileOps.Move(srcs, folder, () => ShowCopyResult(prog, srcs.Count,
            FileOps.UndoStackCount - undoBefore, name, folder, landed));
        else FileOps.Copy(srcs, folder, () => ShowCopyResult(prog, srcs.Count,
            FileOps.UndoStackCount - undoBefore, name, folder, landed));
    }

    /// <summary>完成态：结果卡片,可撤销或查看落地项。</summary>
    private void ShowCopyResult(TransferProgress prog, int count, int pushed,
        string name, string folder, List<string> landed)
    {
        // 在访达定位落地项。
        Action reveal = () =>
        {
            // The View action only works when the view sits inside a FileManagerWindow. Elsewhere
            // it does nothing.
            if (FindForm() is FileManagerWindow fmw)
                fmw.RevealLanded(folder, landed);
        };

        // The reveal action is offered both as the View button and as the card's own click.
        prog.Complete($"已复制 {count} 项到「{name}」", "",
            new GeniusNoticeToast.Action2[]
            {
                new("撤销", () =>
                {
                    // pushed 是实际入栈数,不是 1:文件夹为根的复制会扇出成多条栈条目。
                    for (int k = 0; k < pushed && FileOps.CanUndo; k++) FileOps.Undo(out _);
                    // After undoing, the board reloads. It marshals through BeginInvoke and is
                    // skipped once the view is disposed.
                    if (!IsDisposed) BeginInvoke(new Action(() => StartLoad(false)));
                }, false, true),
                new("查看", reveal, false, true),
            }, reveal, NoticeKind.Success, "check");
        prog.Dispose();
    }

    /// <summary>落地项到达：优先尝试立即选中,没成功就把这批路径记为待选中项。
    /// 返回 true 表示已处理完（已选中或加载完成且无望）。</summary>
    internal bool TrySelectLanded(IReadOnlyList<string> paths)
    {
        // A null or empty request counts as already handled.
        if (paths == null || paths.Count == 0 || IsDisposed) return true;
        // While anything is still loading, false is returned, so the request is not yet treated as
        // handled.
        if (IsLoading || _rootLoading) return false;
        _pendingSelect = paths.ToList();
        // The paths stay claimable for 5000 ms from now. Later column arrivals keep retrying them
        // through ApplyPendingSelect.
        _pendingUntil = Environment.TickCount64 + 5000;
        ApplyPendingSelect();
        // Success means anything at all ended up selected, so a partial match counts as handled.
        return _sel.Count > 0;
    }

    private int IndexOfPath(Column c, string path)
    {
        // A linear scan using SamePath. It returns -1 for a null path or when no item matches.
        if (path == null) return -1;
        for (int i = 0; i < c.Items.Count; i++)
            if (SamePath(c.Items[i].Path, path)) return i;
        return -1;
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels any running load and stops the watcher and timers before the base releases the
        // handle.
        if (disposing)
        {
            FinderTheme.Changed -= OnThemeChanged;
            CancelLoad();
            StopWatcher();
            _debounce.Dispose();
            _poll.Dispose();
            _dragTimer.Dispose();
            _rb?.Dispose();
            DisposeSplit();
        }
        base.Dispose(disposing);
    }

    // ===================== 宿主 API =====================

    /// <summary>访达内反馈统一走通知岛。</summary>
    internal void ShowToast(string msg)
    {
        // Nothing is shown for an empty message or a disposed view. Failures to display are
        // swallowed, so feedback never interrupts the caller.
        if (IsDisposed || string.IsNullOrEmpty(msg)) return;
        try
        {
            GeniusNoticeToast.Show("sparkle", msg, "", null, 4000, (Color?)null,
                "board_toast", this, NoticeKind.Info, null, null);
        }
        catch { }
    }

    /// <summary>延时动作（一次性 Timer）。</summary>
    private void Defer(Action a, int delayMs = 150)
    {
        // Each call creates its own timer, which stops and disposes itself on the first tick, so
        // the action runs once. If the view is disposed by then, the action is skipped.
        var t = new System.Windows.Forms.Timer { Interval = delayMs };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); if (!IsDisposed) a(); };
        t.Start();
    }

    // ---- 拖出：选项就地拖出 → 真 OLE 文件拖拽 ----

    private void StartFileDrag()
    {
        if (IsDisposed) return;
        var files = GetSelectedPaths().ToArray();
        if (files.Length == 0) return;
        // 按资源管理器的默认语义：同盘 Move、跨盘 Copy/Link 都由 Explorer 决定。
        var data = new DataObject(DataFormats.FileDrop, files);
        data.SetData("Preferred DropEffect", new MemoryStream(new byte[] { 5, 0, 0, 0 })); // Copy|Link
        // _dragSources lets TargetFor refuse a folder that is itself being dragged, so an item
        // cannot be dropped into itself.
        _dragSources = files;
        _draggingOut = true;
        _dragTimer.Start(); // 本地 OLE 拖放可能不发通知，用计时器兜底
        try
        {
            // DoDragDrop blocks until the drag ends, so the finally block runs only after the drop
            // completes or fails.
            base.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        }
        catch (Exception) { }
        finally
        {
            _draggingOut = false;
            _dragSources = Array.Empty<string>();
            // 拖放结束，清掉按下项。
            _pressPath = null;
            // The timer is shared with incoming drags, so it keeps running while one is still over
            // this view.
            if (!_dragIn) _dragTimer.Stop();
            Invalidate();
            // Restarting the debounce reloads the board after the drag, so items moved away by the
            // drop disappear.
            _debounce.Stop(); _debounce.Start();
        }
    }

    private bool IsDragSource(string path)
        => _dragSources.Any(s => SamePath(s, path));

    private static bool IsUnder(string child, string parent)
    {
        // Appending a separator to both paths keeps sibling prefixes apart: C:\Ab is not under
        // C:\A because C:\Ab\ does not start with C:\A\. A path counts as being under itself.
        var c = child.TrimEnd('\\', '/') + "\\";
        var p = parent.TrimEnd('\\', '/') + "\\";
        return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>过滤无效源：目标在源内部的一律跳过；Move 时已在目标文件夹里的也跳过。</summary>
    private static List<string> EffectiveSources(string[] files, string target, bool move)
    {
        var list = new List<string>();
        foreach (var f in files)
        {
            // For example, moving C:\A into C:\A\B skips C:\A, because the target lies inside it.
            // Moving C:\A\x into C:\A skips x, because it is already there. A copy keeps the
            // second case.
            if (IsUnder(target, f)) continue;
            string dir = null;
            try { dir = Path.GetDirectoryName(f.TrimEnd('\\', '/')); } catch { }
            if (move && dir != null && SamePath(dir.TrimEnd('\\', '/'),
                    target.TrimEnd('\\', '/'))) continue;
            list.Add(f);
        }
        return list;
    }

    /// <summary>屏幕坐标下的目标路径及所在栏/文件夹下标（-1 表示无）。</summary>
    private string TargetFor(Point screenPt, out int col, out int folderIdx)
    {
        col = -1;
        folderIdx = -1;
        var h = HitTest(PointToClient(screenPt));
        // A hit on a splitter is treated as the body of its column.
        if (h.Kind == HitKind.Splitter) h = new Hit { Kind = HitKind.Body, Col = h.Col, Idx = -1 };
        if (h.Col < 0 || h.Col >= _cols.Count) return null;
        if (h.Kind != HitKind.Header && h.Kind != HitKind.Item && h.Kind != HitKind.Body) return null;
        var c = _cols[h.Col];
        col = h.Col;
        if (h.Kind == HitKind.Item)
        {
            var it = c.Items[h.Idx];
            // Dropping on a folder item targets that folder unless it is being dragged. Any other
            // hit in a column targets the column's own folder.
            if (it.IsDir && !IsDragSource(it.Path)) { folderIdx = h.Idx; return it.Path; }
        }
        return c.Key;
    }

    /// <summary>拖入的效果：没有有效源时为 None。</summary>
    private DragDropEffects EffectFor(DragEventArgs e, string target)
    {
        // Files are cached by OnDragEnter. Without that cache, they are read from the data on each
        // call.
        var files = _dragFiles ?? FileDropRules.GetFiles(e.Data);
        if (files == null || files.Length == 0) return DragDropEffects.None;
        var eff = FileDropRules.Decide(e, target);
        // 先由规则判定，再按允许的效果收窄。
        if (eff == DragDropEffects.None) return eff;
        eff &= e.AllowedEffect;
        // If the source allows none of the decided effects but does allow Copy, Copy is used. For
        // example, when the rules say Move and only Copy is allowed, the result is Copy.
        if (eff == DragDropEffects.None && (e.AllowedEffect & DragDropEffects.Copy) != 0)
            eff = DragDropEffects.Copy;
        if (eff == DragDropEffects.None) return eff;
        // None is returned when every file would be skipped, for example when moving items into
        // the folder they already sit in.
        if (EffectiveSources(files, target, eff == DragDropEffects.Move).Count == 0) return DragDropEffects.None;
        return eff;
    }

    /// <summary>目标标题：根栏给人看的名字。</summary>
    private string TargetName(string target)
    {
        // The root itself is named after the uncategorized column. A drive root such as C:\ has no
        // file name, so the full path is shown instead.
        if (SamePath(target.TrimEnd('\\', '/'), _root.TrimEnd('\\', '/')))
            return "未分类";
        var n = Path.GetFileName(target.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(n) ? target : n;
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        _dragIn = true;
        // Files are read once on entry and reused by EffectFor during every DragOver.
        _dragFiles = FileDropRules.GetFiles(e.Data);
        _dragTimer.Start(); // 程序内拖放可能不发 DragLeave，用计时器兜底
        HandleDragOver(e);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        HandleDragOver(e);
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        EndDragIn();
    }

    private void EndDragIn()
    {
        // Clears the drop hint and target indexes. The shared timer stops only if no outgoing drag
        // still needs it.
        _dragIn = false;
        _dragFiles = null;
        _dropHint = null;
        _dropCol = -1; _dropFolderIdx = -1;
        if (!_draggingOut) _dragTimer.Stop();
        Invalidate();
    }
}
