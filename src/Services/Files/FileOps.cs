/*
 * Performs shell-style file operations (copy, move, recycle-bin delete, rename, new folder,
 * clipboard cut/copy/paste) and keeps a process-wide undo stack of what they did. The public
 * asynchronous entry points hand work to a background STA thread through RunSta, and that thread
 * calls the *Sync methods. Those methods act through the VisualBasic FileSystem API and push an
 * UndoRecord when the result on disk shows the operation created something. Multi-item copy and
 * move wrap their loop in RunBatch so that the records share a batch id, and UndoBatch can then
 * pop them together. Undo pops one record and reverses it by kind, using the Shell.Application
 * recycle-bin namespace for deletes. Completion is reported through onCompleted callbacks and the
 * StateChanged event, which can fire on the background thread.
 */
using System.Collections.Specialized;
using Microsoft.VisualBasic.FileIO;

namespace VelteRix.Prototype.Services.Files;

public static class FileOps
{
    /// <summary>
    /// Every read and write of _undoStack takes this lock, because operations push records from
    /// background STA threads while UI code reads CanUndo or undoes.
    /// </summary>
    private static readonly object _undoLock = new();
    /// <summary>
    /// Newest record on top; Undo and UndoBatch only take from the top, so the records of one batch
    /// are undone together only while they sit next to each other on the stack.
    /// </summary>
    private static readonly Stack<UndoRecord> _undoStack = new();

    /// <summary>
    /// 最近一批复制/移动的预计落点（目标文件夹 + 源文件名）。
    /// 进程启动时为空列表。
    /// </summary>
    public static IReadOnlyList<string> LastLanded { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// 一批开始时登记落点：先把源列表物化，再按目标文件夹拼出每一项的落点。
    /// </summary>
    private static IReadOnlyList<string> RecordLanded(IEnumerable<string> sources, string targetDirectory, out List<string> materialized)
    {
        // 物化一次，调用方后面直接复用这份列表
        materialized = sources.ToList();

        // 落点 = 目标文件夹 + 源路径最后一段
        var landed = materialized
            .Select(s => Path.Combine(targetDirectory, Path.GetFileName(s.TrimEnd('\\', '/'))))
            .ToList();

        // Both properties are set before any item is copied or moved, so they describe intended
        // landing points even if items later fail or are skipped. Example: sources "C:\a\doc.txt"
        // and "C:\b\pics\" with target "D:\out" give "D:\out\doc.txt" and "D:\out\pics". Trimming
        // the trailing separator is what makes GetFileName return "pics" rather than an empty
        // string.
        LastLandedFolder = targetDirectory;
        LastLanded = landed;
        return landed;
    }

    public static bool CanUndo
    {
        // True as long as at least one record remains, whatever its kind or batch.
        get { lock (_undoLock) return _undoStack.Count > 0; }
    }

    /// <summary>
    /// 已登记、可撤销的操作条数。
    /// </summary>
    public static int UndoStackCount
    {
        get { lock (_undoLock) return _undoStack.Count; }
    }

    /// <summary>清空撤销栈。</summary>
    public static void ClearUndo()
    {
        // Only the records are dropped; nothing on disk is touched.
        lock (_undoLock) _undoStack.Clear();
    }

    /// <summary>
    /// 记一笔撤销记录。
    /// 记录没带批次编号时，落在当前线程正在执行的批次编号下——
    /// 批量复制/移动的整批记录因此共用一个编号，可以一次撤整批。
    /// </summary>
    private static void PushUndo(UndoRecord record)
    {
        // _batchId is per thread, so it is non-null only when PushUndo runs on the same thread as
        // an active RunBatch. Single-item operations and pushes from other threads keep a null id.
        if (record.BatchId is null) record.BatchId = _batchId;
        lock (_undoLock)
        {
            _undoStack.Push(record);
        }
    }

    /// <summary>当前线程正在执行的批量复制/移动的编号；单项操作时没有（记录不带编号，应该单独撤）。</summary>
    [ThreadStatic] private static string? _batchId;

    /// <summary>
    /// 对每一项执行一次操作，并把这期间登记的撤销记录收拢到同一个编号下。
    /// 编号放在线程静态量里传给 PushUndo，结束时无论成败都复位。
    /// </summary>
    private static void RunBatch(IEnumerable<string> paths, Action<string> each)
    {
        // The list is materialized so the count is known before an id is chosen. Example: two
        // paths get one 32-hex-digit id shared by both records; one path gets null, and UndoBatch
        // then treats that record as a single operation.
        var list = paths.ToList();
        // 只有不止一项时才分配编号：单项本来就整项撤销
        _batchId = list.Count > 1 ? Guid.NewGuid().ToString("N") : null;
        try
        {
            // Items run one after another on the calling thread, which is required because the
            // batch id lives in a thread-static field.
            foreach (var p in list) each(p);
        }
        finally
        {
            // Resetting in finally keeps an exception in one item from leaving the id attached to
            // later pushes made on this thread.
            _batchId = null;
        }
    }

    /// <summary>
    /// 撤销「上一次操作里的所有项」——上一次是一批的话就是那一批。
    /// 栈顶记录带批次编号时，接着撤栈上紧挨着的、编号相同的记录；
    /// 单项操作（没有编号）只撤一项。
    /// </summary>
    public static bool UndoBatch(out string message)
    {
        string? id;
        // The batch id is read before Undo, because Undo pops the record.
        lock (_undoLock) id = _undoStack.Count > 0 ? _undoStack.Peek().BatchId : null;
        // If the first undo fails, its message is returned and the loop never runs; the failed
        // record has already been removed from the stack.
        if (!Undo(out message)) return false;
        if (id is null) return true;

        var undone = 1;
        while (true)
        {
            bool same;
            lock (_undoLock) same = _undoStack.Count > 0 && _undoStack.Peek().BatchId == id;
            // The loop stops at an empty stack, a record with a different id, or a failed undo.
            // Example: top-down stack [B, B, B, A] with B a batch id undoes the three B records,
            // stops at A, and reports 3 items.
            if (!same || !Undo(out _)) break;
            undone++;
        }
        // When only one record carried the id, the message from the first Undo is kept.
        if (undone > 1) message = $"已撤销刚才的操作（{undone} 项）";
        return true;
    }

    /// <summary>上一次操作的那条撤销记录，弹出来（保证线程安全）。</summary>
    private static bool TryPopUndo(out UndoRecord? record)
    {
        // Checking and popping under one lock ensures two concurrent undos can't receive the same
        // record.
        lock (_undoLock)
        {
            if (_undoStack.Count == 0) { record = null; return false; }
            record = _undoStack.Pop();
            return true;
        }
    }

    /// <summary>
    /// 在 UI 线程弹出对话框（后台线程发起的提示都走这儿，避免后台线程弹窗导致主窗口无响应）。
    /// </summary>
    private static void ShowMessageOnUi(string text, string caption, MessageBoxIcon icon)
    {
        // The property is copied to a local so the checks and the later call use the same control.
        var owner = MessageOwner;
        // The box is marshalled only when the owner still has a live window handle; otherwise it
        // is shown without an owner on the calling thread.
        if (owner is not null && !owner.IsDisposed && owner.IsHandleCreated)
        {
            try
            {
                // BeginInvoke queues the box on the owner's UI thread and returns at once, so the
                // background operation doesn't wait for the user to dismiss it.
                owner.BeginInvoke(() => MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, icon));
            }
            catch (InvalidOperationException)
            {
                // 句柄刚失效：退回无 owner 弹出
                MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
            }
        }
        else
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
        }
    }

    /// <summary>MessageBox 的 owner（主窗口）。</summary>
    public static Control? MessageOwner { get; set; }

    /// <summary>
    /// 给用户的通知事件。
    /// （事件在后台线程触发；订阅方自己负责回到 UI 线程。）
    /// </summary>
    public static event Action<string>? UserNotice;

    /// <summary>
    /// Subscribers run synchronously on the caller's thread, which in the copy and move paths is
    /// the background STA thread.
    /// </summary>
    private static void NotifyUser(string text) => UserNotice?.Invoke(text);

    /// <summary>
    /// 状态变化事件（复制 / 移动 / 删除 / 重命名 / 新建文件夹 / 撤销 等操作完成后触发）。
    /// UI 层订阅它来刷新「可撤销」状态。
    /// （事件可能在后台线程触发；订阅方自己负责回到 UI 线程。）
    /// </summary>
    public static event Action? StateChanged;

    /// <summary>
    /// A trailing backslash is appended so a sibling with a longer name doesn't count. "C:\foobar\"
    /// does not start with "C:\foo\", but "C:\data\sub\" starts with "C:\data\", so the second case
    /// returns true. Equal paths also return true.
    /// </summary>
    private static bool IsSameOrSubDirectory(string sourceDir, string targetDirectory)
    {
        var source = Path.GetFullPath(sourceDir).TrimEnd('\\') + '\\';
        var target = Path.GetFullPath(targetDirectory).TrimEnd('\\') + '\\';
        return target.StartsWith(source, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>最近一批复制/移动的目标文件夹。</summary>
    public static string? LastLandedFolder { get; private set; }

    /// <summary>
    /// 校验一段文件名是否合法（用于重命名）。
    /// 当前目录的引用、非法字符，以及以空格或点结尾的名字，
    /// 都在这儿直接给出原因，不交给系统 API 去碰壁。
    /// </summary>
    private static bool IsValidFileName(string name, out string reason)
    {
        // reason stays empty when the name passes every check.
        reason = "";
        if (name == "." || name == "..")
        {
            reason = "文件名不能是 . 或 ..";
            return false;
        }

        // Path separators are among the invalid characters, so a name carrying path parts is
        // rejected and the rename stays in the original folder.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            reason = "文件名不能包含 \\ / : * ? \" < > |";
            return false;
        }

        // "." and ".." were already handled above, so this check catches names such as "a." or "b
        // ".
        if (name.EndsWith(' ') || name.EndsWith('.'))
        {
            reason = "文件名不能以空格或点结尾";
            return false;
        }

        return true;
    }

    /// <summary>在磁盘上把路径从 from 改到 to（仅重命名名字段；同路径大小写变更时走中转绕开大小写不敏感的 NTFS 限制）。</summary>
    private static void RenameOnDisk(string from, string to, UIOption ui)
    {
        // The comparison is case-insensitive, so a case-only change takes the detour. Example:
        // "C:\x\Report.txt" to "C:\x\report.txt" becomes Report.txt, then a temporary name, then
        // report.txt.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            // NTFS 默认大小写不敏感，直接 MoveTo 同路径会因「目标已存在」失败 → 三步绕一下
            var dir = Path.GetDirectoryName(from) ?? "";
            // The temporary name sits in the same folder, so both moves stay on one volume, and
            // the GUID keeps it from colliding with an existing entry.
            var temp = Path.Combine(dir, "__rename_tmp_" + Guid.NewGuid().ToString("N"));
            MoveOnDisk(from, temp, UIOption.OnlyErrorDialogs);
            try
            {
                MoveOnDisk(temp, to, UIOption.OnlyErrorDialogs);
            }
            catch
            {
                // 尽量回退到原始名，不让文件卡在中转名下
                try { MoveOnDisk(temp, from, UIOption.OnlyErrorDialogs); } catch { /* 回退也失败，保留中转名 */ }
                // The original exception is rethrown even when the rollback succeeds, so Rename
                // and Undo still report the failure.
                throw;
            }
            return;
        }

        // The names differ beyond letter case, so a single move with the caller's dialog option is
        // enough.
        MoveOnDisk(from, to, ui);
    }

    /// <summary>按文件或文件夹把源路径移动到目标路径。</summary>
    private static void MoveOnDisk(string from, string to, UIOption ui)
    {
        // If from is neither a directory nor a file, nothing happens and no exception is raised.
        // Rename detects this by checking that the target exists afterwards.
        if (Directory.Exists(from))
        {
            Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(from, to, ui, UICancelOption.DoNothing);
        }
        else if (File.Exists(from))
        {
            Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(from, to, ui, UICancelOption.DoNothing);
        }
    }

    /// <summary>
    /// Returns as soon as the thread starts. Callers learn the outcome only through callbacks
    /// inside the action, and an exception skips whatever remains of the action, including those
    /// callbacks.
    /// </summary>
    public static void RunSta(Action action)
    {
        var th = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                // 用户取消
            }
            catch (Exception)
            {
                // 后台线程的失败不向外抛
            }
        })
        {
            // A background thread doesn't keep the process alive when the application exits.
            IsBackground = true
        };
        // The clipboard calls in PasteFromClipboard need an STA thread, and CopySync's summary
        // asks for one for its dialogs.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
    }

    /// <summary>同步复制：把 sourcePath 复制到 targetDirectory 目录下；会弹标准「复制中」对话框。应在 STA 线程上调用。</summary>
    public static bool CopySync(string sourcePath, string targetDirectory)
    {
        // Blank input returns false without dialogs, notices or undo records.
        if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(targetDirectory))
            return false;

        try
        {
            // Trimming the trailing separator lets GetFileName return the folder's own name:
            // "D:\src\proj\" becomes "D:\src\proj", giving "proj".
            sourcePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
            targetDirectory = Path.GetFullPath(targetDirectory);
            var name = Path.GetFileName(sourcePath);
            var target = Path.Combine(targetDirectory, name);
            // Copying an item into the folder that already holds it would land on itself, for
            // example C:\a\f.txt into C:\a, so this returns false without a message.
            if (string.Equals(sourcePath, target, StringComparison.OrdinalIgnoreCase))
                return false;

            // 文件夹不能复制进自己或自己的子文件夹
            if (Directory.Exists(sourcePath) && IsSameOrSubDirectory(sourcePath, targetDirectory))
            {
                // This code runs on a background thread, so the warning is routed to the owner's
                // UI thread.
                ShowMessageOnUi("不能将文件夹复制到其自身或其子文件夹中。", "提示", MessageBoxIcon.Warning);
                return false;
            }

            // 目标在操作前是否已存在：已存在时撤销会连用户原有的文件一起清掉
            var targetExistedBefore = File.Exists(target) || Directory.Exists(target);

            // Whether the target existed is captured just before this point; comparing it with
            // existence afterwards tells whether this copy created the target. With AllDialogs the
            // shell shows progress and conflict prompts, and with DoNothing a user cancel returns
            // normally instead of throwing.
            if (Directory.Exists(sourcePath))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(sourcePath, target, UIOption.AllDialogs, UICancelOption.DoNothing);
            }
            else if (File.Exists(sourcePath))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(sourcePath, target, UIOption.AllDialogs, UICancelOption.DoNothing);
            }
            else
            {
                // The source disappeared or can't be seen, so nothing is copied and nothing is
                // recorded.
                return false;
            }

            var targetExists = File.Exists(target) || Directory.Exists(target);
            // There are three outcomes. A newly created target gets a Create record whose
            // SourcePath is the landing path. A pre-existing target gets no record, only a notice.
            // If the target neither existed before nor exists now, as after a cancel, nothing is
            // recorded and true is still returned.
            if (!targetExistedBefore && targetExists)
            {
                // 目标原本不存在，现在是我们创建的，撤销 = 清掉目标
                PushUndo(new UndoRecord { Kind = UndoKind.Create, SourcePath = target, TargetPath = "" });
            }
            else if (targetExistedBefore)
            {
                // This goes out through the UserNotice event rather than a dialog, whatever the
                // shell did about the conflict.
                NotifyUser("目标位置已有同名文件，这次操作不能撤销。");
            }

            // True means the copy was attempted without an exception, not that the target now
            // exists.
            return true;
        }
        catch (OperationCanceledException)
        {
            // 用户在系统弹窗里取消了 → 不算失败
            return false;
        }
        catch (Exception)
        {
            // 其他失败：不弹框，只返回失败
            return false;
        }
    }

    /// <summary>同步移动：把 sourcePath 移动到 targetDirectory 目录下。</summary>
    public static bool MoveSync(string sourcePath, string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(targetDirectory))
            return false;

        try
        {
            sourcePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
            targetDirectory = Path.GetFullPath(targetDirectory);
            var name = Path.GetFileName(sourcePath);
            var target = Path.Combine(targetDirectory, name);

            if (string.Equals(sourcePath, target, StringComparison.OrdinalIgnoreCase))
                return false;

            // 文件夹不能移动进自己或自己的子文件夹
            if (Directory.Exists(sourcePath) && IsSameOrSubDirectory(sourcePath, targetDirectory))
            {
                ShowMessageOnUi("不能将文件夹移动到其自身或其子文件夹中。", "提示", MessageBoxIcon.Warning);
                return false;
            }

            // Whether the target existed is captured before the move, as in CopySync.
            var targetExistedBefore = File.Exists(target) || Directory.Exists(target);

            if (Directory.Exists(sourcePath))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(sourcePath, target, UIOption.AllDialogs, UICancelOption.DoNothing);
            }
            else if (File.Exists(sourcePath))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(sourcePath, target, UIOption.AllDialogs, UICancelOption.DoNothing);
            }
            else
            {
                return false;
            }

            var targetExists = File.Exists(target) || Directory.Exists(target);
            // The source must be gone as well, because only a complete move can be undone by
            // moving the landing item back.
            var sourceGone = !File.Exists(sourcePath) && !Directory.Exists(sourcePath);
            if (!targetExistedBefore && targetExists && sourceGone)
            {
                // Undo moves TargetPath, the landing location, back to SourcePath, the original
                // location.
                PushUndo(new UndoRecord { Kind = UndoKind.Move, SourcePath = sourcePath, TargetPath = target });
            }
            else if (targetExistedBefore)
            {
                NotifyUser("目标位置已有同名文件，这次操作不能撤销。");
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // 用户在系统弹窗里取消了 → 不算失败
            return false;
        }
        catch (Exception)
        {
            // 其他失败：不弹框，只返回失败
            return false;
        }
    }

    /// <summary>把 path 删除到回收站，成功后登记撤销（从回收站还原）。</summary>
    public static bool DeleteSync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            // Unlike copy and move, no trailing separator is trimmed here; the existence checks
            // below decide between file and directory.
            path = Path.GetFullPath(path);

            if (Directory.Exists(path))
            {
                // OnlyErrorDialogs shows no confirmation prompt, and SendToRecycleBin keeps the
                // item recoverable for Undo.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            else if (File.Exists(path))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            else
            {
                return false;
            }
            // The record is pushed once the delete call returns without an exception. Undo later
            // finds the item in the recycle bin by this full path.
            PushUndo(new UndoRecord { Kind = UndoKind.Delete, SourcePath = path, TargetPath = "" });
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>拷贝：把 sourcePath 复制到 targetDirectory → 弹「复制中」进度对话框。</summary>
    public static void Copy(string sourcePath, string targetDirectory, Action? onCompleted = null)
        => RunSta(() => { CopySync(sourcePath, targetDirectory); onCompleted?.Invoke(); StateChanged?.Invoke(); });

    /// <summary>拷贝多项（一次复制整体）：每一项落在当前批次的撤销编号下，一次撤销整批。</summary>
    public static void Copy(IEnumerable<string> sourcePaths, string targetDirectory, Action? onCompleted = null)
    {
        // Only the multi-item overloads call RecordLanded, so LastLanded and LastLandedFolder
        // never change for a single-item Copy or Move.
        List<string> list;
        // The sequence is materialized on the calling thread so it isn't enumerated again on the
        // background thread. The background work uses that list, and the returned landing list is
        // not used here.
        RecordLanded(sourcePaths, targetDirectory, out list);
        sourcePaths = list;
        RunSta(() =>
        {
            // The per-item results are discarded; onCompleted and StateChanged run after every
            // item has been attempted.
            RunBatch(sourcePaths, p => CopySync(p, targetDirectory));
            onCompleted?.Invoke();
            StateChanged?.Invoke();
        });
    }

    /// <summary>移动单项（同 Copy 的语义）。</summary>
    public static void Move(string sourcePath, string targetDirectory, Action? onCompleted = null)
        => RunSta(() => { MoveSync(sourcePath, targetDirectory); onCompleted?.Invoke(); StateChanged?.Invoke(); });

    /// <summary>移动多项（用户选中文件/文件夹，一次整体移动）。</summary>
    public static void Move(IEnumerable<string> sourcePaths, string targetDirectory, Action? onCompleted = null)
    {
        List<string> list;
        RecordLanded(sourcePaths, targetDirectory, out list);
        sourcePaths = list;
        RunSta(() =>
        {
            // Same flow as the multi-item Copy, with MoveSync deciding per item whether an undo
            // record is pushed.
            RunBatch(sourcePaths, p => MoveSync(p, targetDirectory));
            onCompleted?.Invoke();
            StateChanged?.Invoke();
        });
    }

    /// <summary>删除多项到回收站，一项一次删除。由调用方组装、用户已确认。</summary>
    public static void DeleteToRecycleBin(IEnumerable<string> paths, Action? onCompleted = null)
    {
        // Blank paths are dropped. If none remain, onCompleted runs synchronously on the caller's
        // thread and StateChanged is not raised.
        var list = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (list.Count == 0)
        {
            onCompleted?.Invoke();
            return;
        }
        RunSta(() =>
        {
            // No RunBatch here, so each delete gets its own record with no batch id and UndoBatch
            // restores them one at a time.
            foreach (var p in list) DeleteSync(p);
            onCompleted?.Invoke();
            StateChanged?.Invoke();
        });
    }

    /// <summary>删除单项到回收站（同 DeleteToRecycleBin 的语义）。</summary>
    public static void DeleteToRecycleBin(string path, Action? onCompleted = null)
        => DeleteToRecycleBin(new[] { path }, onCompleted);

    /// <summary>
    /// 重命名：只换名字段，仍落在原文件夹下。名字不合法时直接提示原因；
    /// 成功后登记撤销（改回原名）。
    /// </summary>
    public static bool Rename(string oldPath, string newName, out string finalPath)
    {
        // finalPath starts as oldPath so callers have a usable value on every early return.
        finalPath = oldPath;
        if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newName))
        {
            return false;
        }

        // A root such as "C:\" has no parent and is refused.
        var parent = Path.GetDirectoryName(oldPath);
        if (string.IsNullOrEmpty(parent))
        {
            return false;
        }

        if (!IsValidFileName(newName, out var reason))
        {
            // Rename shows its dialogs directly on whatever thread calls it, unlike copy and move,
            // which go through ShowMessageOnUi.
            MessageBox.Show(reason, "重命名", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        finalPath = Path.Combine(parent, newName);

        // An identical string succeeds without touching the disk or the undo stack; a case-only
        // difference goes on to RenameOnDisk.
        if (string.Equals(oldPath, finalPath, StringComparison.Ordinal))
            return true;

        try
        {
            RenameOnDisk(oldPath, finalPath, UIOption.AllDialogs);
            // RenameOnDisk does nothing when oldPath is missing, so this existence check is what
            // turns that case, or a cancelled dialog, into false. On success the Rename record
            // keeps the old path as SourcePath and the new path as TargetPath.
            if (!File.Exists(finalPath) && !Directory.Exists(finalPath))
            {
                return false;
            }
            // 撤销 = 把 finalPath 改回 oldPath（仅重命名）
            PushUndo(new UndoRecord { Kind = UndoKind.Rename, SourcePath = oldPath, TargetPath = finalPath });
            // StateChanged is raised on the caller's thread.
            StateChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // 文件被打开占用、无权限、盘已抽出等，全部长这个样子
            MessageBox.Show("重命名失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>在 parentDir 下新建文件夹（重名时加编号）；建好后登记撤销，返回新建文件夹路径，失败返回空串。</summary>
    public static string CreateFolder(string parentDir)
    {
        // Failure is reported as an empty string, never null.
        if (string.IsNullOrWhiteSpace(parentDir) || !Directory.Exists(parentDir))
        {
            return "";
        }

        var baseName = "新建文件夹";
        var newPath = Path.Combine(parentDir, baseName);
        var n = 2;
        // A file with the candidate name also counts as taken. Example: if "新建文件夹" and "新建文件夹 (2)"
        // both exist, the loop settles on "新建文件夹 (3)".
        while (Directory.Exists(newPath) || File.Exists(newPath))
        {
            newPath = Path.Combine(parentDir, $"{baseName} ({n++})");
        }
        try
        {
            Directory.CreateDirectory(newPath);
            // Undoing this record sends the folder to the recycle bin together with anything put
            // into it afterwards.
            PushUndo(new UndoRecord { Kind = UndoKind.Create, SourcePath = newPath, TargetPath = "" });
            StateChanged?.Invoke();
            return newPath;
        }
        catch (Exception ex)
        {
            // 无权限、盘已抽出等，全部长这个样子
            MessageBox.Show("新建文件夹失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return "";
        }
    }

    /// <summary>
    /// 把路径写入剪贴板（文件拖放列表格式，资源管理器的「粘贴」可读取）。
    /// 剪贴板要求 STA 线程：不在 STA 线程上时另起一个 STA 线程并同步等待，
    /// 保证之后的粘贴能在剪贴板里看到这次复制。
    /// </summary>
    public static void CopyToClipboard(IReadOnlyList<string> paths, bool cut)
    {
        // A null or empty list leaves the clipboard as it was.
        if (paths is null || paths.Count == 0)
        {
            return;
        }

        // 已在 STA 线程上：直接内联执行（省掉一次 spawn STA 线程 + Join 的往返）
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            CopyToClipboardInternal(paths, cut);
            return;
        }

        // Join blocks the caller until the clipboard is written. CopyToClipboardInternal swallows
        // its own exceptions, so the thread always ends.
        var th = new Thread(() => CopyToClipboardInternal(paths, cut));
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        th.Join(); // 确保粘贴时能在剪贴板里看到刚复制的路径
    }

    private static void CopyToClipboardInternal(IReadOnlyList<string> paths, bool isCut)
    {
        try
        {
            var list = new StringCollection();
            foreach (var p in paths)
            {
                // Paths that no longer exist are skipped silently; if none remain, the clipboard
                // is left unchanged.
                if (File.Exists(p) || Directory.Exists(p))
                {
                    list.Add(Path.GetFullPath(p));
                }
            }

            if (list.Count == 0)
            {
                return;
            }

            var data = new DataObject();
            data.SetFileDropList(list);

            // Preferred DropEffect：[5,0,0,0]=Copy|Link，[2,0,0,0]=Move（→ isCut）
            var effect = new MemoryStream(new byte[] { isCut ? (byte)2 : (byte)5, 0, 0, 0 });
            // PasteFromClipboard reads only the first byte of this stream and treats 2 as a cut.
            data.SetData("Preferred DropEffect", effect);

            // copy: true keeps the data on the clipboard after this thread, possibly a short-lived
            // STA thread, has ended.
            Clipboard.SetDataObject(data, copy: true);
        }
        catch
        {
            // 剪贴板写入失败：忽略
        }
    }

    /// <summary>剪贴板里是否有可粘贴的文件（不在 STA 线程上时绕进 STA 线程读取）。</summary>
    public static bool CanPaste()
    {
        // 已在 STA 线程：直接读
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return CanPasteInternal();
        }

        // res is captured by the lambda, and Join ensures its write is complete before it is
        // returned.
        var res = false;
        var th = new Thread(() => res = CanPasteInternal());
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        th.Join();
        return res;
    }

    private static bool CanPasteInternal()
    {
        try
        {
            // Any clipboard exception, for example while another process holds the clipboard,
            // counts as nothing to paste.
            return Clipboard.ContainsFileDropList();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 把剪贴板里的文件粘贴到 targetDirectory：剪切（DropEffect = 2）走移动，复制（或缺省）走拷贝。
    /// 整段在 STA 线程上执行，结束后回调 onDone。
    /// </summary>
    public static void PasteFromClipboard(string targetDirectory, Action? onDone = null)
    {
        // An invalid target calls onDone synchronously on the caller's thread and starts no
        // thread.
        if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
        {
            onDone?.Invoke();
            return;
        }

        RunSta(() =>
        {
            try
            {
                IDataObject? data = null;
                try
                {
                    // Another process holding the clipboard makes this throw; data then stays null
                    // and the paste ends quietly.
                    data = Clipboard.GetDataObject();
                }
                catch
                {
                    // 剪贴板被占用：当作没有内容
                }

                if (data is null || !data.GetDataPresent(DataFormats.FileDrop))
                {
                    onDone?.Invoke();
                    return;
                }

                // The file list can come back as either a string array or a StringCollection; both
                // become an array, and anything else or an empty list ends the paste.
                if ((data.GetData(DataFormats.FileDrop) as string[] ?? (data.GetData(DataFormats.FileDrop) as StringCollection)?.Cast<string>().ToArray()) is not string[] files || files.Length == 0)
                {
                    onDone?.Invoke();
                    return;
                }

                var isCut = false;
                if (data.GetDataPresent("Preferred DropEffect"))
                {
                    // Only the first byte is inspected. A missing format or any other value means
                    // copy.
                    if (data.GetData("Preferred DropEffect") is MemoryStream effect && effect.ReadByte() == 2)
                    {
                        isCut = true;
                    }
                }

                // Pasted items don't go through RunBatch, so each gets its own undo record. The
                // clipboard isn't cleared after a cut, so a second paste finds the sources gone
                // and MoveSync returns false for each.
                foreach (var f in files)
                {
                    if (isCut)
                    {
                        MoveSync(f, targetDirectory);
                    }
                    else
                    {
                        CopySync(f, targetDirectory);
                    }
                }

                // onDone runs before StateChanged, and both run on this STA thread.
                onDone?.Invoke();
                StateChanged?.Invoke();
            }
            catch
            {
                // On any failure onDone is still called, but StateChanged is not raised.
                onDone?.Invoke();
            }
        });
    }

    /// <summary>撤销上一次操作（重命名、新建、移动、删除）。返回是否执行了撤销。</summary>
    public static bool Undo(out string message)
    {
        message = "";

        if (!TryPopUndo(out var record) || record is null)
        {
            message = "没有可撤销的操作";
            return false;
        }

        // 撤销方向与原操作相反：从目标回到源
        var undoSrc = record.TargetPath;
        var undoDst = record.SourcePath;

        try
        {
            switch (record.Kind)
            {
                // RenameOnDisk also handles reversing a case-only rename through its temporary
                // name.
                case UndoKind.Rename:
                    {
                        // 反向重命名（record.SourcePath 是原名）
                        RenameOnDisk(undoSrc, undoDst, UIOption.OnlyErrorDialogs);
                        message = $"已还原重命名：{Path.GetFileName(record.SourcePath)}";
                        StateChanged?.Invoke();
                        return true;
                    }
                case UndoKind.Create:
                    {
                        // The created item goes to the recycle bin rather than being erased. If it
                        // no longer exists, success is still reported.
                        if (Directory.Exists(record.SourcePath))
                        {
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(record.SourcePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                        }
                        else if (File.Exists(record.SourcePath))
                        {
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(record.SourcePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                        }
                        message = $"已撤销新建：{Path.GetFileName(record.SourcePath)}";
                        StateChanged?.Invoke();
                        return true;
                    }
                // If the landing item is missing, nothing is moved, but the success message and
                // StateChanged still follow.
                case UndoKind.Move:
                    {
                        // 反向移动：从落点搬回原处
                        if (Directory.Exists(undoSrc))
                        {
                            Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(undoSrc, undoDst, UIOption.OnlyErrorDialogs, UICancelOption.DoNothing);
                        }
                        else if (File.Exists(undoSrc))
                        {
                            Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(undoSrc, undoDst, UIOption.OnlyErrorDialogs, UICancelOption.DoNothing);
                        }
                        message = $"已还原移动：{Path.GetFileName(record.SourcePath)}";
                        StateChanged?.Invoke();
                        return true;
                    }
                case UndoKind.Delete:
                    {
                        // On failure no StateChanged is raised. The record has already been
                        // popped, so the item can't be retried through Undo.
                        if (TryRestoreFromRecycleBin(record.SourcePath))
                        {
                            message = $"已从回收站还原：{Path.GetFileName(record.SourcePath)}";
                            StateChanged?.Invoke();
                            return true;
                        }
                        message = $"没能自动还原，请到回收站还原：{Path.GetFileName(record.SourcePath)}";
                        return false;
                    }
                default:
                    // A kind without a case returns false with an empty message.
                    return false;
            }
        }
        catch (Exception ex)
        {
            // The popped record is not pushed back, so an operation whose undo throws can't be
            // undone again from this stack.
            message = "撤销失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 把被删除到回收站的条目按它的原路径找回来并还原。
    /// 同一原路径下有多条同名记录时，取删除时间最新的一条；
    /// 还原靠条目自己的「还原」动词完成。
    /// </summary>
    private static bool TryRestoreFromRecycleBin(string originalPath)
    {
        try
        {
            // Shell.Application is reached through COM late binding; if the ProgID isn't
            // registered, restore simply fails.
            if (Type.GetTypeFromProgID("Shell.Application") is not { } shellType) return false;
            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return false;
            dynamic recycle = shell.NameSpace(10); // CSIDL_BITBUCKET

            // Example: "C:\docs\a.txt" gives binDir "C:\docs" and leaf "a.txt". Trailing
            // backslashes are trimmed on both sides of the comparison.
            var binDir = (Path.GetDirectoryName(originalPath) ?? "").TrimEnd('\\');
            var leaf = Path.GetFileName(originalPath);

            dynamic? match = null;
            var latest = DateTime.MinValue;
            // Every item in the recycle bin is scanned, so the cost grows with its size.
            foreach (dynamic item in recycle.Items())
            {
                // Items are matched on the folder they were deleted from, compared without regard
                // to letter case.
                if (!string.Equals((string)ReadRecycleText(item, "System.Recycle.DeletedFrom").TrimEnd('\\'),
                        binDir, StringComparison.OrdinalIgnoreCase))
                    continue;

                // System.FileName 读不到时退回条目的显示名
                string name = ReadRecycleText(item, "System.FileName");
                // If neither the property nor the display name yields text, the name is empty and
                // the item can't match.
                if (name.Length == 0) name = Convert.ToString((object?)item.Name) ?? "";
                if (!string.Equals(name, leaf, StringComparison.OrdinalIgnoreCase)) continue;

                // DateDeleted 用来把同名的多条记录挨个区分开
                DateTime deleted = ReadRecycleDate(item, "System.Recycle.DateDeleted");
                // The first match is taken even with a MinValue date. Later items replace it only
                // when strictly newer, so on a tie the earlier-enumerated item is kept.
                if (match == null || deleted > latest) { match = item; latest = deleted; }
            }
            if (match == null) return false;

            foreach (dynamic verb in match.Verbs())
            {
                // The ampersands that mark menu accelerator keys are removed before the label is
                // compared.
                var label = (Convert.ToString((object?)verb.Name) ?? "").Replace("&", "");
                // The first verb whose label contains the Chinese or English word for restore is
                // used.
                if (label.Contains("还原", StringComparison.Ordinal)
                    || label.Contains("restore", StringComparison.OrdinalIgnoreCase)
                    || label.Contains("undelete", StringComparison.OrdinalIgnoreCase))
                {
                    // True is returned once the verb is invoked, without checking that the file
                    // has reappeared.
                    verb.DoIt();
                    return true;
                }
            }
        }
        catch
        {
            // COM 层的任何异常都当作还原失败
        }
        return false;
    }

    /// <summary>读回收站条目的一个属性；属性不存在或 COM 层挂了都返回空串。</summary>
    private static string ReadRecycleText(dynamic item, string propertyName)
    {
        // Any failure reading the property, or a null value, yields an empty string, which callers
        // treat as not found.
        try { return Convert.ToString((object?)item.ExtendedProperty(propertyName)) ?? ""; }
        catch { return ""; }
    }

    /// <summary>读回收站条目的日期属性；读不到返回 MinValue（它只用来挑出最新的一条）。</summary>
    private static DateTime ReadRecycleDate(dynamic item, string propertyName)
    {
        // A value that is not a DateTime also yields MinValue, so such an item loses to any dated
        // item with the same name.
        try { return (object?)item.ExtendedProperty(propertyName) is DateTime t ? t : DateTime.MinValue; }
        catch { return DateTime.MinValue; }
    }
}
