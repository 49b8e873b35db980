/*
 * Provides two deletion routines over a directory tree. CleanContents walks the tree recursively,
 * deleting files older than a cutoff that can be opened exclusively and removing subdirectories
 * that end up empty. It tallies what it did in a NovaCleanResult, whose Describe turns the counts
 * into one sentence. DeleteTree removes a whole path: it collects directories with a stack,
 * deletes files as it goes, then deletes the directories deepest first. Both treat any entry with
 * the ReparsePoint attribute as a link; CleanContents leaves it alone, and DeleteTree deletes only
 * the link entry.
 */
namespace VelteRix.Prototype.Services;

/// <summary>
/// 清缓存：把一个目录里面的文件删掉、清空的子目录收掉，目录本身留着（软件下次会自己重建）。
/// 正在被使用的文件跳过；keepRecent 以内改过的文件先留着（比如临时目录里正在装的东西）。
/// 里面的链接不进、不删。
/// </summary>
internal static class NovaCleaner
{
    public static NovaCleanResult CleanContents(string dir, TimeSpan keepRecent, CancellationToken ct = default)
    {
        var r = new NovaCleanResult();
        // A missing directory, or one that is itself a link, returns an all-zero result.
        if (!Directory.Exists(dir) || NovaJunction.IsLink(dir)) return r;
        var cutoff = DateTime.Now - keepRecent;
        // A keepRecent of zero or less passes DateTime.MaxValue, so no file counts as recent. With
        // keepRecent of 2 hours at 14:00, files written after 12:00 are kept.
        CleanDir(new DirectoryInfo(dir), keepRecent > TimeSpan.Zero ? cutoff : DateTime.MaxValue, r, ct);
        return r;
    }

    /// <summary>返回这个目录清完后是不是空了。</summary>
    private static bool CleanDir(DirectoryInfo dir, DateTime cutoff, NovaCleanResult r, CancellationToken ct)
    {
        FileSystemInfo[] entries;
        // An unreadable directory reports not empty, so its parent won't try to delete it.
        try { entries = dir.GetFileSystemInfos(); }
        catch { return false; }
        bool empty = true;
        foreach (var e in entries)
        {
            // On cancellation the walk stops and reports not empty, so no parent directory is
            // removed after a partial pass.
            if (ct.IsCancellationRequested) return false;
            if ((e.Attributes & FileAttributes.ReparsePoint) != 0) { empty = false; continue; }
            if (e is DirectoryInfo d)
            {
                // Non-recursive delete succeeds only if the child is really empty; a failure just
                // marks this level as not empty.
                if (CleanDir(d, cutoff, r, ct)) { try { d.Delete(false); } catch { empty = false; } }
                else empty = false;
                continue;
            }
            var f = (FileInfo)e;
            if (f.LastWriteTime > cutoff) { r.Recent++; empty = false; continue; }
            // Length is read before deleting, so FreedBytes can still count it afterwards.
            long len = f.Length;
            try
            {
                // Read-only is cleared first, since FileInfo.Delete fails on read-only files. Any
                // failure at the open or the delete counts the file as Skipped.
                if (f.IsReadOnly) f.IsReadOnly = false;
                // 先独占打开一次：别的程序正开着它时这里就失败，和 Windows 上删被占用文件的结果一致。
                using (new FileStream(f.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                f.Delete();
                r.Deleted++;
                r.FreedBytes += len;
            }
            catch { r.Skipped++; empty = false; }
        }
        return empty;
    }

    /// <summary>
    /// 整棵删掉（只读文件也删）。遇到链接只删链接本身，不顺着进去。全部删掉返回 true；
    /// 否则 error 里是第一个删不掉的原因。
    /// </summary>
    public static bool DeleteTree(string path, out string? error)
    {
        error = null;
        try
        {
            // A plain file has its attributes reset to Normal and is then deleted directly.
            if (File.Exists(path) && !Directory.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); return true; }
            // A path that doesn't exist counts as already deleted.
            if (!Directory.Exists(path)) return true;
            if (NovaJunction.IsLink(path)) { Directory.Delete(path, false); return true; }
            var dirs = new List<DirectoryInfo>();
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                // dirs fills in visiting order, parents before children, so walking it backwards
                // later reaches children before their parents.
                dirs.Add(dir);
                foreach (var e in dir.GetFileSystemInfos())
                {
                    if ((e.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        // A link is removed as an entry only: a directory link through
                        // non-recursive Directory.Delete, a file link through File.Delete. Its
                        // target is never entered.
                        if (e is DirectoryInfo) Directory.Delete(e.FullName, false); else File.Delete(e.FullName);
                    }
                    else if (e is DirectoryInfo d) pending.Push(d);
                    else { e.Attributes = FileAttributes.Normal; e.Delete(); }
                }
            }
            // 从最深的往上删空目录
            for (int i = dirs.Count - 1; i >= 0; i--)
            {
                // Setting the attributes to plain Directory clears read-only before the
                // non-recursive delete.
                dirs[i].Attributes = FileAttributes.Directory;
                dirs[i].Delete(false);
            }
            return true;
        }
        catch (Exception ex)
        {
            // The first exception stops the whole pass; whatever was already deleted stays
            // deleted.
            error = ex.Message;
            return false;
        }
    }
}

/// <summary>一次清理的结果。</summary>
internal sealed class NovaCleanResult
{
    public int Deleted { get; set; }
    /// <summary>正在被使用、删不掉而跳过的文件数。</summary>
    public int Skipped { get; set; }
    /// <summary>最近改过、按规则先留着的文件数。</summary>
    public int Recent { get; set; }
    public long FreedBytes { get; set; }

    public string Describe()
    {
        // Deleted 3, Skipped 1, Recent 0 gives the deleted sentence followed only by the "in use"
        // clause.
        var s = Deleted == 0 ? "没有可以删的文件" : $"删了 {Deleted} 个文件，腾出 {NovaSizer.Format(FreedBytes)}";
        if (Skipped > 0) s += $"；{Skipped} 个正在使用，跳过了";
        if (Recent > 0) s += $"；{Recent} 个刚改过，先留着";
        return s;
    }
}
