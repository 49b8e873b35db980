/*
 * Keeps at most one paint diagnostic log at a time, in test or live mode, with all state shared
 * under Gate. Start truncates a file and runs a capped test log, and during that mode the flag
 * file is ignored. Watch starts a timer whose Check enters or leaves live mode as the flag file
 * appears or disappears. Write appends a thread-tagged line and tallies the message's first word.
 * Count only tallies. Both do nothing while no path is set.
 */
namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 文件管理器绘制诊断日志。
/// <para>
/// 两种用途：<see cref="Start"/> 给测试用，开始时截断文件、行数有上限（<c>MaxTestLines</c>）；
/// <see cref="Watch"/> 给质量监督用，每 2 秒看一次 %LocalAppData%\ZenithWorkspace\files_paint.on，
/// 文件存在且内容是 "on" 就往 files_paint_live.log 追加，文件删掉就收尾。
/// 监督日志超过 <c>MaxBytes</c>（5 MB）就改名为带时间戳的旧文件，再重新开一个。
/// </para>
/// <para>
/// 同种事件（消息的第一段）另记条数；监督期间每 10 次检查追加一行累计计数。
/// </para>
/// </summary>
internal static class FilesPaintLog
{
    private const int MaxTestLines = 6000;
    private const long MaxBytes = 5L * 1024 * 1024;
    private const string OnFlagName = "files_paint.on";
    private const string LiveName = "files_paint_live.log";
    private const int CountsEvery = 10;
    private const int RotateCheckEvery = 200;
    private const string TestLimitLine = "……行数已到上限，后面省略";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Counts = new();
    private static string? _path;
    private static bool _test;
    private static bool _live;
    private static int _lines;
    private static int _writes;
    private static int _ticks;
    private static System.Windows.Forms.Timer? _timer;

    public static bool Enabled => _path is not null;

    private static string WorkspaceDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");

    public static void Start(string path)
    {
        try { File.WriteAllText(path, "", System.Text.Encoding.UTF8); } catch { }
        // Setting _test makes Check return early, so the flag file cannot switch this log into
        // live mode while a test runs.
        lock (Gate) { _test = true; _live = false; _lines = 0; Counts.Clear(); _path = path; }
    }

    /// <summary>
    /// No end marker is written; if the flag file is still on, the next Check starts live mode
    /// anew.
    /// </summary>
    public static void Stop() { lock (Gate) { _test = false; _live = false; _path = null; } }

    /// <summary>启动监督：每 2 秒检查一次开关文件。</summary>
    public static void Watch()
    {
        // Repeat calls do nothing; the immediate Check lets an existing flag take effect without
        // waiting two seconds, and WinForms timer ticks run on the UI thread.
        if (_timer is not null) return;
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        _timer.Tick += (_, _) => Check();
        _timer.Start();
        Check();
    }

    /// <summary>开关文件去掉所有空白后内容正好是 "on" 才算打开；读不了就当关。</summary>
    private static bool OnFlagText(string flag)
    {
        try
        {
            string text = File.ReadAllText(flag, System.Text.Encoding.UTF8);
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (char ch in text)
                if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            return sb.ToString() == "on";
        }
        catch { return false; }
    }

    private static void Check()
    {
        try
        {
            string flag = Path.Combine(WorkspaceDir, OnFlagName);
            // The flag is read outside the lock, so slow disk access does not hold up writers
            // waiting on Gate.
            bool isOn = File.Exists(flag) && OnFlagText(flag);

            lock (Gate)
            {
                if (_test) return;                     // 测试期间不理会开关文件
                if (isOn && _live)
                {
                    // Every CountsEvery-th live check, i.e. every 20 seconds at 2-second ticks,
                    // appends running counts, skipped while nothing is counted; the check that
                    // starts live mode is not counted.
                    if ((_ticks = _ticks + 1) % CountsEvery == 0 && Counts.Count > 0)
                        AppendRaw(_path!, "计数 累计（自本次开始）: " + CountsTextLocked());
                }
                if (isOn && !_live)
                {
                    // 开关打开：接着监督日志的文件尾写
                    _live = true;
                    _path = Path.Combine(WorkspaceDir, LiveName);
                    _lines = 0; _ticks = 0; Counts.Clear();
                    AppendRaw(_path, $"== 逐帧日志开始 {DateTime.Now:yyyy-MM-dd HH:mm:ss}（发现 {OnFlagName}）");
                }
                else if (!isOn && _live)
                {
                    // 开关关了：最后交代一次累计计数，收尾
                    AppendRaw(_path!, "计数 累计（结束时）: " + CountsTextLocked());
                    AppendRaw(_path!, $"== 逐帧日志结束 {DateTime.Now:yyyy-MM-dd HH:mm:ss}（{OnFlagName} 已删除）");
                    _live = false; _path = null;
                }
            }
        }
        catch { }
    }

    public static void Write(string message)
    {
        lock (Gate)
        {
            if (_path is null) return;
            // 第一段（空格前）是事件种类，同种事件即使文案不同也归到一起计数
            string label = message.Split(' ')[0];
            // Counting comes before the line cap, so tallies keep growing after the test log goes
            // silent.
            Counts[label] = Counts.TryGetValue(label, out int c) ? c + 1 : 1;
            if (!_live)
            {
                // Messages 0 to 5999 are written as given, message 6000 becomes the limit notice
                // and later ones are dropped, for at most 6001 lines.
                if (_lines > MaxTestLines) return;     // 测试日志到顶就静默
                if (_lines == MaxTestLines) message = TestLimitLine;
                _lines++;
            }
            AppendRaw(_path, $"[{DateTime.Now:HH:mm:ss.fff}][T{Environment.CurrentManagedThreadId}] {message}");
            if (_live)
            {
                // 每 200 次写入看一次文件大小，超过上限就滚动
                if ((_writes = _writes + 1) % RotateCheckEvery == 0) RotateIfBig();
            }
        }
    }

    /// <summary>只计数、不写行。</summary>
    public static void Count(string key)
    {
        lock (Gate) { if (_path is not null) Counts[key] = Counts.TryGetValue(key, out int c) ? c + 1 : 1; }
    }

    public static string CountsText()
    {
        lock (Gate) return CountsTextLocked();
    }

    private static string CountsTextLocked() =>
        string.Join("  ", Counts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));

    /// <summary>
    /// Runs only from Write under Gate; after the full file is moved aside, AppendRaw recreates
    /// _path with a note naming the renamed file.
    /// </summary>
    private static void RotateIfBig()
    {
        try
        {
            var info = new FileInfo(_path!);
            if (!info.Exists || info.Length < MaxBytes) return;
            string old = Path.Combine(WorkspaceDir, $"files_paint_live_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            File.Move(info.FullName, old);
            AppendRaw(_path!, "== 滚动：上一份已改名为 " + Path.GetFileName(old));
        }
        catch { }
    }

    private static void AppendRaw(string path, string text)
    {
        try { File.AppendAllText(path, text + Environment.NewLine, System.Text.Encoding.UTF8); }
        catch { }
    }
}
