/*
 * Records what one alchemy run created, renamed and moved, so the run can later be reversed as a
 * whole. A separate report collects the outcome of that reversal. Each created file is stored with
 * its source, its length and its UTC write time, read when AddCreated is called.
 */
namespace VelteRix.Prototype.Services;

/// <summary>输出文件的指纹:大小 + 时间戳。</summary>
public sealed record AlchemyOutput(string Path, string Source, long Length, DateTime WriteTimeUtc);

/// <summary>一次炼金的执行结果 + 用于整笔撤销的账本。</summary>
public sealed class AlchemyResult
{
    public string Recipe { get; set; } = "";
    public string Summary { get; set; } = "";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>本次新建出来的文件。</summary>
    public List<AlchemyOutput> Created { get; } = [];
    /// <summary>本次新建的文件夹。</summary>
    public List<string> CreatedDirs { get; } = [];
    /// <summary>改名:(原来, 新来)。撤销时改回去。</summary>
    public List<(string From, string To)> Renamed { get; } = [];
    /// <summary>归档:(原来的完整路径, 现在的完整路径)。撤销时搬回去。</summary>
    public List<(string From, string To)> Moved { get; } = [];
    /// <summary>跳过的食材与原因。</summary>
    public List<string> Skipped { get; } = [];
    /// <summary>新建的产出目录。</summary>
    public string? CreatedFolder { get; set; }
    /// <summary>要在产出栏里定位的路径(默认 null)。</summary>
    public string? RevealPath { get; set; }
    /// <summary>执行完要放进粘贴板的文本。</summary>
    public string? ClipboardText { get; set; }
    public int Processed { get; set; }
    /// <summary>炼金前的总字节数。</summary>
    public long BytesBefore { get; set; }
    /// <summary>炼金后产出的总字节数。</summary>
    public long BytesAfter { get; set; }
    /// <summary>已经整笔撤销过。</summary>
    public bool Undone { get; set; }
    /// <summary>
    /// True only when the run has not been undone yet and has created, renamed or moved something.
    /// Created folders alone do not count.
    /// </summary>
    public bool CanUndo => !Undone && (Created.Count > 0 || Renamed.Count > 0 || Moved.Count > 0);
    /// <summary>
    /// Local time, set when the result object is constructed.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;

    internal void AddCreated(string path, string source)
    {
        // If the path does not exist yet, length -1 and DateTime.MinValue are recorded instead of
        // real values.
        var fi = new FileInfo(path);
        Created.Add(new AlchemyOutput(path, source,
            fi.Exists ? fi.Length : -1, fi.Exists ? fi.LastWriteTimeUtc : DateTime.MinValue));
    }
}

/// <summary>
/// Outcome of undoing a result: problems encountered, outputs sent to the recycle bin, and the
/// renames and moves that were reversed.
/// </summary>
public sealed class AlchemyUndoReport
{
    public List<string> Problems { get; } = [];
    /// <summary>成功送进回收站的产出。</summary>
    public List<string> RecycledPaths { get; } = [];
    public List<(string From, string To)> RenamedBack { get; } = [];
    public List<(string From, string To)> MovedBack { get; } = [];
}
