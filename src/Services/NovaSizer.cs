/*
 * Measures sizes, finds links and formats byte counts. All of it rests on one stack-based walk
 * that reports files and hands linked subdirectories to a callback instead of entering them.
 */
namespace VelteRix.Prototype.Services;

/// <summary>
/// 量文件夹的真实大小。起点本身是入口（已搬走）时量它指向的那份；里面再遇到的链接一律不进，
/// 免得把别处的数据（pnpm 仓库、另一个盘）算进来。读不了的子目录跳过，不往上扔。
/// </summary>
internal static class NovaSizer
{
    public static (long Bytes, long Files, bool IsLink) Measure(string path)
    {
        if (File.Exists(path))
        {
            // A single file counts as one. Any error reading it gives zeros.
            try { return (new FileInfo(path).Length, 1, NovaJunction.IsLink(path)); }
            catch { return (0, 0, false); }
        }
        // Walking a junction root lists through it, so a moved folder is measured at its target.
        bool isLink = NovaJunction.IsLink(path);
        long bytes = 0, files = 0;
        Walk(path, f => { bytes += f.Length; files++; }, null);
        return (bytes, files, isLink);
    }

    /// <summary>
    /// 里面的链接：known = 目录链接（搬家时按原样重建），unknown = 文件链接、云端占位文件这类
    /// 搬不了也不能照抄的东西。
    /// </summary>
    public static (List<string> Known, List<string> Unknown) FindLinks(string path)
    {
        var known = new List<string>();
        var unknown = new List<string>();
        // 0x1000 = Offline，0x40000 / 0x400000 = 打开 / 读取时才从云端取回（OneDrive 等的占位文件）
        const FileAttributes Placeholder = (FileAttributes)0x1000 | (FileAttributes)0x40000 | (FileAttributes)0x400000;
        Walk(path,
            f => { if ((f.Attributes & (FileAttributes.ReparsePoint | Placeholder)) != 0) unknown.Add(f.FullName); },
            d => (NovaJunction.GetTarget(d.FullName) != null ? known : unknown).Add(d.FullName));
        return (known, unknown);
    }

    /// <summary>字节数写成人看的大小：1.5 GB、320 MB、12 KB、0 B。</summary>
    public static string Format(long bytes)
    {
        double b = Math.Max(0, bytes);
        // 1,610,612,736 bytes gives 1.5 GB. MB and KB are rounded to whole numbers.
        if (b >= 1L << 40) return $"{b / (1L << 40):0.0} TB";
        if (b >= 1L << 30) return $"{b / (1L << 30):0.0} GB";
        if (b >= 1L << 20) return $"{b / (1L << 20):0} MB";
        if (b >= 1L << 10) return $"{b / (1L << 10):0} KB";
        return $"{(long)b} B";
    }

    /// <summary>
    /// 不用递归的目录遍历（深目录也不会爆栈）。onFile 收到每个文件（含文件链接本身）；
    /// 子目录是链接时交给 onLink 且不进去。
    /// </summary>
    internal static void Walk(string root, Action<FileInfo> onFile, Action<DirectoryInfo>? onLink)
    {
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(root));
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            FileSystemInfo[] entries;
            // A directory that can't be listed is skipped silently, together with everything below
            // it.
            try { entries = dir.GetFileSystemInfos(); }
            catch { continue; }
            foreach (var e in entries)
            {
                if (e is FileInfo f) { onFile(f); continue; }
                if (e is not DirectoryInfo d) continue;
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) onLink?.Invoke(d);
                else stack.Push(d);
            }
        }
    }
}
