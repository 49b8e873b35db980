using System.Text;
using System.Text.RegularExpressions;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 待办详情存储：每条待办一个目录 Root\&lt;id&gt;\，正文 note.md、草稿 draft.md、
/// 附件 files\、查看位置 view.top；模板在 Root\_templates\。待办本身仍存在图块配置里。
/// Root 跟随程序数据目录（ConfigurationService.ConfigDir，可由 ZENITH_DATA_DIR 指定）。
/// </summary>
internal static class NoteStore
{
    private const string NoteFile = "note.md";
    private const string DraftFile = "draft.md";
    private const string TopFile = "view.top";
    /// <summary>大于 2MB 的视频只记本机位置（file:// 直链），不复制进笔记目录。</summary>
    private const long CopyVideoLimit = 2L * 1024 * 1024;
    private static readonly object _logLk = new();
    /// <summary>
    /// Group 1 is the bullet or number marker plus "[", group 2 is the mark and group 3 is "]". For
    /// example, "  1) [x] buy" matches with group 2 = "x".
    /// </summary>
    private static readonly Regex CheckBox = new(@"^(\s*(?:[-*+]|\d+[.)])\s+\[)([ xX])(\])", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the target of ![video:label](target). The target has no whitespace and may hold
    /// balanced parentheses one level deep, so "![video:a](files/x(1).mp4)" captures
    /// "files/x(1).mp4".
    /// </summary>
    private static readonly Regex VideoRef = new(@"!\[video:[^\]]*\]\(((?:\([^()\s]*\)|[^)\s])+)\)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a link or an image with one level of nested parentheses in the target, and keeps
    /// only the text in group 1. For example, "[doc](a(b))" becomes "doc".
    /// </summary>
    private static readonly Regex MdLink = new(@"!?\[([^\]]*)\]\((?:\([^()]*\)|[^)])*\)", RegexOptions.Compiled);

    public static string Root => Path.Combine(ConfigurationService.ConfigDir, "Notes");

    /// <summary>演示条目的笔记在 PromoData 的假笔记目录里。</summary>
    private static string RootOf(TileCustomItem it) => PromoData.IsDemoId(it.Id) ? PromoData.NotesRoot : Root;
    private static string DirOf(TileCustomItem it) => Path.Combine(RootOf(it), it.Id);

    public static void Log(string s)
    {
        try
        {
            lock (_logLk)
            {
                Directory.CreateDirectory(ConfigurationService.ConfigDir);
                var p = Path.Combine(ConfigurationService.ConfigDir, "notes.log");
                // 超过 1MB 轮转成 .old，只留一份旧日志
                try { if (File.Exists(p) && new FileInfo(p).Length > 1024 * 1024) File.Move(p, p + ".old", true); } catch { }
                // The timestamp has no year. Every exception is swallowed by the outer catch, so
                // logging never throws to its callers.
                File.AppendAllText(p, DateTime.Now.ToString("MM-dd HH:mm:ss.fff ") + s + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    // ---------- 图块与条目 ----------

    /// <summary>所有待办图块；没有工作区时为空。</summary>
    public static IEnumerable<TileWindow> TodoTiles() =>
        WorkspaceManager.Current?.Tiles.Where(t => t.Config.Type == TileType.TodoBox) ?? Enumerable.Empty<TileWindow>();

    /// <summary>首页图块：带桌面助手主页的待办图块优先，否则第一个待办图块。</summary>
    public static TileWindow? HomeTile() =>
        TodoTiles().FirstOrDefault(t => t.Config.HasDesktopAssistantHome) ?? TodoTiles().FirstOrDefault();

    public static TileCustomItem? FindItem(string id)
    {
        // 演示期先查演示条目
        if (PromoDemo.Items is { } demo && demo.Find(i => i.Id == id) is { } d) return d;
        return TodoTiles().SelectMany(t => t.Config.Items).FirstOrDefault(i => i.Id == id);
    }

    /// <summary>
    /// A reference match is tried first. The Id match then covers a different object instance that
    /// stands for the same item.
    /// </summary>
    public static TileWindow? TileOf(TileCustomItem item) =>
        TodoTiles().FirstOrDefault(t => t.Config.Items.Contains(item))
        ?? TodoTiles().FirstOrDefault(t => t.Config.Items.Any(i => i.Id == item.Id));

    /// <summary>条目改动落盘：整个工作区保存，所属图块重画。</summary>
    public static void Persist(TileCustomItem item)
    {
        WorkspaceManager.Current?.SaveState();
        TileOf(item)?.Render();
    }

    /// <summary>条目被删：笔记目录移进 Root\_to_delete\（不直接删除）。</summary>
    public static void OnTodoRemoved(string id)
    {
        try
        {
            // Only Root is searched, not the demo root chosen by RootOf.
            var dir = Path.Combine(Root, id);
            if (!Directory.Exists(dir)) return;
            MoveAside(dir, "removed");
            Log("note dir removed " + id);
        }
        catch (Exception ex) { Log("note dir remove failed " + id + ": " + ex.Message); }
    }

    /// <summary>
    /// 引用账本垃圾收集：Root 下没有任何条目引用的笔记目录移进 _to_delete。
    /// 配置不是从主文件读出来的（默认配置 / 备份）时不动，免得误收。
    /// </summary>
    public static void SweepOrphans(IEnumerable<TileConfig> tiles, bool loadedFromFile)
    {
        if (!loadedFromFile) { Log("sweep skipped: config not loaded from file"); return; }
        if (!Directory.Exists(Root)) return;
        // Names are compared case-insensitively. The first segment of DetailFile is also kept, so
        // "abc\note.md" protects directory "abc" even when it differs from the item's Id.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in tiles.SelectMany(t => t.Items))
        {
            used.Add(it.Id);
            if (!string.IsNullOrEmpty(it.DetailFile)) used.Add(it.DetailFile!.Split('\\', '/')[0]);
        }
        int moved = 0;
        foreach (var dir in Directory.GetDirectories(Root))
        {
            var name = Path.GetFileName(dir);
            // 以 _ 开头的是模板、回收等自用目录
            if (name.StartsWith("_", StringComparison.Ordinal) || used.Contains(name)) continue;
            try { MoveAside(dir, "orphans"); moved++; }
            catch (Exception ex) { Log("sweep move failed " + name + ": " + ex.Message); }
        }
        Log($"sweep done: {moved} orphan dir(s), {used.Count} referenced");
    }

    private static void MoveAside(string dir, string why)
    {
        var bin = Path.Combine(Root, "_to_delete", why);
        Directory.CreateDirectory(bin);
        // The destination is "<name>_yyyyMMdd_HHmmss". If two moves of the same name land in the
        // same second, six hex characters of a GUID are appended.
        var dst = Path.Combine(bin, Path.GetFileName(dir) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        if (Directory.Exists(dst)) dst += "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Directory.Move(dir, dst);
    }

    // ---------- 正文 ----------

    /// <summary>DetailFile 是相对 Root 的路径（如 "id\note.md"），两种分隔符都认。</summary>
    public static string FullPath(string relative) =>
        Path.Combine(Root, relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// DetailFile must be non-null here. Callers either check HasDetailFile first or, like
    /// WriteMarkdown, assign DetailFile before calling.
    /// </summary>
    private static string DetailPath(TileCustomItem it) =>
        Path.Combine(RootOf(it), it.DetailFile!.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));

    public static bool HasDetailFile(TileCustomItem it) => !string.IsNullOrEmpty(it.DetailFile) && File.Exists(DetailPath(it));

    /// <summary>有正文：详情文件非空；没有详情文件的旧条目看备注与步骤。</summary>
    public static bool HasDetail(TileCustomItem it) => HasDetailFile(it)
        ? new FileInfo(DetailPath(it)).Length > 0
        : !string.IsNullOrWhiteSpace(it.Notes) || it.Steps.Count > 0;

    /// <summary>正文 Markdown。旧条目没有详情文件：备注 + 步骤清单拼成一篇（步骤顺序 = 复选框序号）。</summary>
    public static string ReadMarkdown(TileCustomItem it)
    {
        if (HasDetailFile(it)) return File.ReadAllText(DetailPath(it), Encoding.UTF8);
        var sb = new StringBuilder();
        // For example, Notes "Buy\n" with steps A (done) and B gives "Buy\n\n- [x] A\n- [ ] B\n".
        if (!string.IsNullOrWhiteSpace(it.Notes)) sb.Append(it.Notes!.TrimEnd()).Append("\n\n");
        foreach (var s in it.Steps) sb.Append(s.IsCompleted ? "- [x] " : "- [ ] ").Append(s.Title).Append('\n');
        return sb.ToString();
    }

    public static void WriteMarkdown(TileCustomItem it, string md)
    {
        // The first write assigns "<id>\note.md", so later reads use the file instead of Notes and
        // Steps.
        it.DetailFile ??= it.Id + "\\" + NoteFile;
        WriteUtf8(DetailPath(it), md);
    }

    public static void WriteUtf8(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    public static bool ReplaceInDetail(TileCustomItem it, string oldSrc, string newSrc)
    {
        // This acts only on an existing detail file. Every occurrence of oldSrc is replaced, and
        // it returns false when the text is absent.
        if (string.IsNullOrEmpty(oldSrc) || !HasDetailFile(it)) return false;
        var md = ReadMarkdown(it);
        if (!md.Contains(oldSrc)) return false;
        WriteMarkdown(it, md.Replace(oldSrc, newSrc));
        Log($"relink {it.Id} {oldSrc} -> {newSrc}");
        return true;
    }

    /// <summary>把第 index 个任务复选框（代码块里的不算）设为 done；真的变了才返回 true。</summary>
    public static bool ToggleCheck(ref string md, int index, bool done)
    {
        // Splitting on '\n' leaves any '\r' at the line ends, and the Join below restores the same
        // separators.
        var lines = md.Split('\n');
        bool fence = false;
        int n = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            // A line starting with ``` toggles the fence state, and checkboxes inside a fence are
            // not counted.
            if (lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal)) { fence = !fence; continue; }
            if (fence) continue;
            var m = CheckBox.Match(lines[i]);
            // The comparison uses n before it is incremented, so index 0 is the first box outside
            // fences and index 1 skips one matching box.
            if (!m.Success || n++ != index) continue;
            bool was = m.Groups[2].Value != " ";
            if (was == done) return false;
            // For example, "- [ ] a" with done = true becomes "- [" + "x" + "] a".
            lines[i] = m.Groups[1].Value + (done ? "x" : " ") + lines[i].Substring(m.Groups[3].Index);
            md = string.Join("\n", lines);
            return true;
        }
        return false;
    }

    /// <summary>列表行摘要：第一行正文（去掉 Markdown 记号）；有复选框时前面带完成进度。</summary>
    public static string SummaryFor(TileCustomItem it)
    {
        string md;
        // Any read error yields an empty summary.
        try { md = ReadMarkdown(it); } catch { return ""; }
        string first = "";
        int total = 0, done = 0;
        bool fence = false;
        foreach (var raw in md.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("```", StringComparison.Ordinal)) { fence = !fence; continue; }
            // Blank lines, "---" rules, HTML lines and images are neither taken as the first line
            // nor counted.
            if (fence || line.Length == 0 || line == "---" || line.StartsWith("<", StringComparison.Ordinal)
                || line.StartsWith("![", StringComparison.Ordinal)) continue;
            var m = CheckBox.Match(line);
            // Every matched box is counted, and its marker up to "]" is stripped before the line
            // can become the title.
            if (m.Success) { total++; if (m.Groups[2].Value != " ") done++; line = line.Substring(m.Groups[3].Index + 1); }
            // Once a title is found, the loop continues only to count the remaining checkboxes.
            if (first.Length > 0) continue;
            // For example, "## **Plan** [doc](x)" has "## " trimmed, the link reduced to "doc" and
            // the bold removed, giving "Plan doc".
            line = MdLink.Replace(line.TrimStart('#', '>', '-', '*', '+', ' '), "$1").Replace("**", "").Replace("__", "").Replace("`", "").Trim();
            first = line;
        }
        // For example, one box done out of three with title "Plan" gives "1/3 · Plan".
        return total > 0 ? $"{done}/{total} · {first}" : first;
    }

    // ---------- 草稿 / 查看位置 ----------

    public static void WriteDraft(TileCustomItem it, string md) => WriteUtf8(Path.Combine(DirOf(it), DraftFile), md);

    public static void DropDraft(TileCustomItem it)
    {
        var p = Path.Combine(DirOf(it), DraftFile);
        if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>草稿比正文新（或还没有正文）时返回草稿，供编辑器提示恢复。</summary>
    public static string? DraftIfNewer(TileCustomItem it)
    {
        var p = Path.Combine(DirOf(it), DraftFile);
        if (!File.Exists(p)) return null;
        // The draft is returned when there is no detail file or when the draft's write time is
        // later than the detail file's.
        if (HasDetailFile(it) && File.GetLastWriteTimeUtc(p) <= File.GetLastWriteTimeUtc(DetailPath(it))) return null;
        return File.ReadAllText(p, Encoding.UTF8);
    }

    public static void WriteViewTop(TileCustomItem it, int top)
    {
        // Failures are logged instead of thrown.
        try { WriteUtf8(Path.Combine(DirOf(it), TopFile), top.ToString()); }
        catch (Exception ex) { Log("view top write failed: " + ex.Message); }
    }

    public static int ReadViewTop(TileCustomItem it)
    {
        var p = Path.Combine(DirOf(it), TopFile);
        // A missing or unparsable file gives 0.
        return File.Exists(p) && int.TryParse(File.ReadAllText(p).Trim(), out var v) ? v : 0;
    }

    // ---------- 附件 ----------

    public static string FilesDir(TileCustomItem it) => Path.Combine(DirOf(it), "files");

    /// <summary>页面里的相对地址以此为根（zenith-notes.local 映射到笔记目录）。</summary>
    public static string BaseUrl(TileCustomItem it) => "https://zenith-notes.local/" + Uri.EscapeDataString(it.Id) + "/";

    /// <summary>页面给的地址 → 本机路径：files/ 相对地址、zenith-notes.local、drv-x.zenith、file://。</summary>
    public static string ToLocalPath(string path, TileCustomItem it)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // A file: URI becomes its local path.
        if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return new Uri(path).LocalPath;
        if (path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(path, UriKind.Absolute, out var u))
        {
            // The host decides the root. "zenith-notes.local" maps under RootOf, and its path
            // starts with the item id, as in BaseUrl.
            var rel = Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/')).Replace('/', Path.DirectorySeparatorChar);
            if (u.Host.Equals("zenith-notes.local", StringComparison.OrdinalIgnoreCase)) return Path.Combine(RootOf(it), rel);
            if (u.Host.StartsWith("drv-", StringComparison.OrdinalIgnoreCase) && u.Host.EndsWith(".zenith", StringComparison.OrdinalIgnoreCase))
                return char.ToUpperInvariant(u.Host[4]) + ":" + Path.DirectorySeparatorChar + rel;
            return path;
        }
        if (Path.IsPathRooted(path)) return path;
        // A relative address is unescaped under the item directory, so "files/a%20b.png" becomes
        // DirOf\files\a b.png.
        return Path.Combine(DirOf(it), Uri.UnescapeDataString(path).Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>正文里引用到、本机却找不到的视频地址（页面据此显示"重新关联"）。</summary>
    public static string[] MissingVideos(string md, TileCustomItem it) =>
        VideoRef.Matches(md).Cast<Match>().Select(m => m.Groups[1].Value)
            .Where(src => !src.StartsWith("http", StringComparison.OrdinalIgnoreCase) || src.Contains("zenith"))
            .Where(src => { try { return !File.Exists(ToLocalPath(src, it)); } catch { return true; } })
            .Distinct().ToArray();

    /// <summary>图片、小视频复制进 files\，返回相对地址；大视频只记 file:// 直链。</summary>
    public static string ImportMedia(TileCustomItem it, string path, bool big)
    {
        if (big && new FileInfo(path).Length > CopyVideoLimit) return new Uri(path).AbsoluteUri;
        var name = FreeName(it, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path));
        File.Copy(path, Path.Combine(FilesDir(it), name));
        Log($"import {it.Id} {name}");
        return "files/" + Uri.EscapeDataString(name);
    }

    /// <summary>data:image/png;base64,... 存成 files\前缀_时间.扩展名；不是 base64 data URL 返回 null。</summary>
    public static string? SaveDataUrl(TileCustomItem it, string dataUrl, string prefix)
    {
        int comma = dataUrl.IndexOf(',');
        if (!dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma < 0) return null;
        // For example, "data:image/jpeg;base64,..." gives head "image/jpeg;base64", mime
        // "image/jpeg" and extension ".jpg". An unlisted MIME type falls back to ".png".
        var head = dataUrl.Substring(5, comma - 5);
        if (!head.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
        var mime = head.Substring(0, head.Length - 7).ToLowerInvariant();
        var ext = mime switch
        {
            "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/webp" => ".webp", "image/bmp" => ".bmp",
            "video/mp4" => ".mp4", "video/webm" => ".webm", _ => ".png"
        };
        byte[] bytes;
        // Malformed base64 returns null instead of throwing.
        try { bytes = Convert.FromBase64String(dataUrl.Substring(comma + 1)); } catch (FormatException) { return null; }
        var name = FreeName(it, prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), ext);
        File.WriteAllBytes(Path.Combine(FilesDir(it), name), bytes);
        return "files/" + Uri.EscapeDataString(name);
    }

    public static string SaveBitmapPng(TileCustomItem it, Bitmap bmp, string prefix)
    {
        // Names are stamped to the second, so a second capture in the same second gets "(2)" from
        // FreeName.
        var name = FreeName(it, prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".png");
        bmp.Save(Path.Combine(FilesDir(it), name), System.Drawing.Imaging.ImageFormat.Png);
        return "files/" + Uri.EscapeDataString(name);
    }

    /// <summary>files\ 里不重名的文件名：重名时加 (2)、(3)…</summary>
    private static string FreeName(TileCustomItem it, string stem, string ext)
    {
        var dir = FilesDir(it);
        Directory.CreateDirectory(dir);
        var name = stem + ext;
        // For example, if "shot.png" exists, "shot (2).png" is tried next, then "shot (3).png".
        for (int i = 2; File.Exists(Path.Combine(dir, name)); i++) name = $"{stem} ({i}){ext}";
        return name;
    }

    // ---------- 模板 ----------

    private static string TemplatesDir => Path.Combine(Root, "_templates");

    public static void SaveTemplate(string name, string md)
    {
        // Invalid file-name characters become '_'. A null or blank name falls back to a
        // timestamped one, and an existing template with the same name is overwritten.
        var safe = string.Concat((name ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (safe.Length == 0) safe = "模板 " + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        WriteUtf8(Path.Combine(TemplatesDir, safe + ".md"), md);
        Log("template saved " + safe);
    }

    public static List<(string name, string md)> ListTemplates() =>
        !Directory.Exists(TemplatesDir) ? new List<(string name, string md)>()
        : Directory.GetFiles(TemplatesDir, "*.md").OrderBy(p => File.GetLastWriteTimeUtc(p))
            .Select(p => (Path.GetFileNameWithoutExtension(p), File.ReadAllText(p, Encoding.UTF8))).ToList();

    // ---------- 页面外观 ----------

    /// <summary>笔记页面深浅色：跟待办小组件一致（呼吸皮肤的深浅）。</summary>
    public static string Skin() => GeniusSkins.BreatheDark ? "dark" : "light";

    /// <summary>时间标签：事件看目标日，其余看提醒时间；今天 / 明天 / 昨天 / 几月几日，重复规则附在后面。</summary>
    public static string TimeText(TileCustomItem it)
    {
        bool ev = it.IsEvent();
        // Events use TargetDate. Other items use ReminderTime, then DueDate, and an empty string
        // is returned when there is none.
        if ((ev ? it.TargetDate : it.ReminderTime ?? it.DueDate) is not { } t) return "";
        var today = DateTime.Today;
        var day = t.Date == today ? "今天" : t.Date == today.AddDays(1) ? "明天" : t.Date == today.AddDays(-1) ? "昨天"
            : t.Year == today.Year ? $"{t.Month}月{t.Day}日" : $"{t.Year}年{t.Month}月{t.Day}日";
        // A clock time is appended only for non-events that have a ReminderTime. For example, a
        // reminder tomorrow at 09:30 gives "明天 09:30".
        var s = ev || it.ReminderTime is null ? day : day + " " + t.ToString("HH:mm");
        return string.IsNullOrEmpty(it.RepeatRule) ? s : s + " · ↻" + TodoRepeat.Label(it.RepeatRule);
    }
}
