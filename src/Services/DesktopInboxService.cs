/*
 * Watches the desktop folder for new top-level files and folders, waits until they stop changing,
 * and cuts them into a dedicated inbox tile. Items that were boxed before the 5 a.m. day boundary
 * are later moved into the main box. Watcher events arrive on background threads and only add or
 * refresh entries in the shared PendingFiles map. A 2-second UI timer drains that map in Tick,
 * which also rebinds a failed watcher, removes an empty inbox and routes old items at most once a
 * minute. Start must run first, because every entry point returns early while the workspace
 * manager is null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 桌面收件箱：新文件先落到「今日新增」盒子里给人今天用，第二天再归类到主盒子。
///
/// 落地机制：
///  1. 桌面 FileSystemWatcher 收集新建/重命名事件；
///  2. 每 2 秒扫描一次，只处理最后一次事件已过去 10 秒以上、并且写入也已静默的顶层项
///     （大文件复制会持续刷新写入时间，保证只在文件彻底写完后才动）；
///  3. 再过滤掉下载中的临时文件、隐藏项、系统文件；
///  4. 已经在盒子里的路径用 HashSet 判定，不再收进来。
/// 塞进盒子全程只发一次桌面刷新。
/// </summary>
public static class DesktopInboxService
{
    /// <summary>
    /// Role value that marks a tile as the inbox. FindInbox matches on it together with the IconBox
    /// tile type.
    /// </summary>
    public const string InboxRole = "inbox";
    public const string InboxTitle = "今日新增";

    static WorkspaceManager? _wm;
    static FileSystemWatcher? _watcher;
    /// <summary>
    /// Tracking record for one pending path. FirstSeen is carried over on rename, so the
    /// placeholder timing survives a rename. LastSize starts at -1, so the first size check always
    /// differs and forces one more pass.
    /// </summary>
    private sealed class Pending
    {
        public DateTime FirstSeen;
        public DateTime LastEvent;
        public bool FromDownload;
        public long LastSize = -1;
    }

    /// <summary>
    /// Keys are full paths compared case-insensitively. The map is written from watcher threads and
    /// read or pruned on the timer tick, which is why it is a concurrent dictionary.
    /// </summary>
    static readonly ConcurrentDictionary<string, Pending> PendingFiles =
        new(StringComparer.OrdinalIgnoreCase);
    static System.Windows.Forms.Timer? _timer;
    /// <summary>
    /// Minimum time since a file's last write before it can be collected. Folders use a fixed 2
    /// minutes instead.
    /// </summary>
    static readonly TimeSpan QuietPeriod = TimeSpan.FromMinutes(5);
    /// <summary>
    /// MinValue makes the first enabled tick route right away.
    /// </summary>
    static DateTime _lastRouteCheck = DateTime.MinValue;
    /// <summary>
    /// Deadline in TickCount64 milliseconds; events before it are dropped. Only PauseFor raises it,
    /// and nothing lowers it.
    /// </summary>
    static long _pausedUntil;

    /// <summary>由我们自己主动落到桌面的文件（比如生成的新建文件），在这段时间内忽略，不会被中转站吞回去。</summary>
    static readonly ConcurrentDictionary<string, long> IgnoreUntil =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set by the watcher's Error handler on its own thread and consumed by the next Tick. It is
    /// volatile so the timer thread sees the write.
    /// </summary>
    static volatile bool _needRebind;
    static string _desktop = "";

    /// <summary>
    /// False until Start has stored the manager, so Touch ignores events before then.
    /// </summary>
    public static bool Enabled => _wm?.Config.DesktopInboxEnabled == true;

    public static void Start(WorkspaceManager wm)
    {
        // Stored before anything that can throw, so the public entry points still work if watcher
        // setup fails.
        _wm = wm;
        try
        {
            _desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            BindWatcher();

            // A Forms timer raises Tick on the thread that owns the message loop, so all tile
            // updates happen there.
            _timer = new System.Windows.Forms.Timer { Interval = 2000 };
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }
        catch (Exception) { }
    }

    public static void Stop()
    {
        try
        {
            _timer?.Stop();
            _timer?.Dispose();
        }
        catch { }
        try { _watcher?.Dispose(); } catch { }
        _timer = null;
        _watcher = null;
    }

    /// <summary>重建桌面监视器。桌面缓冲区溢出（事件风暴）或监视器报错时，事件可能已经丢失，需要重建才能继续工作。</summary>
    private static void BindWatcher()
    {
        // The old watcher is disposed first, so two watchers never feed the same map after a
        // rebind.
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
        // With no desktop folder the watcher stays null, and Tick only processes entries that are
        // already pending.
        if (string.IsNullOrEmpty(_desktop) || !Directory.Exists(_desktop)) return;

        // Only top-level items are watched. A buffer overflow is reported through Error, which
        // triggers a rebind.
        var w = new FileSystemWatcher(_desktop)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            IncludeSubdirectories = false,
            InternalBufferSize = 32 * 1024,
        };
        w.Created += (_, e) => { Touch(e.FullPath); NoticePet(e.FullPath); };
        // State moves to the new name only if the old name was tracked or was a download temp
        // name. For example, a temp download file renamed to its final name is tracked as a
        // download even if its creation was never seen.
        w.Renamed += (_, e) =>
        {
            bool tracked = PendingFiles.TryRemove(e.OldFullPath, out var p);
            var oldIsTemp = AutoJanitorEngine.IsDownloadTempName(Path.GetFileName(e.OldFullPath ?? ""));
            if (tracked || oldIsTemp)
                Touch(e.FullPath, fromDownload: oldIsTemp, firstSeen: p?.FirstSeen);
            if (oldIsTemp) NoticePet(e.FullPath);
        };
        // Changed only refreshes LastEvent for paths already pending. It never starts tracking, so
        // edits to files that were already on the desktop are ignored.
        w.Changed += (_, e) =>
        {
            if (PendingFiles.TryGetValue(e.FullPath, out var p)) p.LastEvent = DateTime.UtcNow;
        };
        w.Deleted += (_, e) => PendingFiles.TryRemove(e.FullPath, out var _);
        // Only raises a flag; the rebuild happens in Tick.
        w.Error += (_, _) => _needRebind = true;
        w.EnableRaisingEvents = true;
        _watcher = w;
    }

    /// <summary>新文件落到桌面后，让喵呜咪做个干净的完成动作。</summary>
    private static void NoticePet(string path)
    {
        try
        {
            // Checks the same pause and ignore windows as Touch, plus a 30-second startup delay.
            // It does not check Enabled, so the pet notice can fire while the inbox is off.
            var now = Environment.TickCount64;
            if (now < _pausedUntil) return;
            if (IgnoreUntil.TryGetValue(path.TrimEnd('\\'), out long ig) && now < ig) return;
            // 启动后 30 秒内不报
            if (now - _watchStartTick < 30_000) return;
            if (AutoJanitorEngine.IsDownloadTempName(Path.GetFileName(path))) return;
            UI.GeniusPetManager.NoticeNewDesktopFile(path);
        }
        catch { }
    }

    /// <summary>
    /// Captured when the class is first initialized, which can be earlier than Start. The 30-second
    /// delay counts from that moment.
    /// </summary>
    private static readonly long _watchStartTick = Environment.TickCount64;

    /// <summary>整理类动作会往桌面上落文件（命中规则的新文件、生成的分组快捷方式），落到了没必要再进中转站。</summary>
    public static void PauseFor(int milliseconds)
    {
        // Keeps the later of the two deadlines. For example, paused until 10,000 and
        // PauseFor(2000) at 9,000 gives 11,000, while the same call at 5,000 leaves 10,000 in
        // place.
        long until = Environment.TickCount64 + milliseconds;
        if (until > _pausedUntil) _pausedUntil = until;
    }

    public static void Ignore(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Trailing backslashes are trimmed to match the lookups in Touch and NoticePet. Entries
        // are overwritten but never removed; each one simply expires after 60 seconds.
        IgnoreUntil[path.TrimEnd('\\')] = Environment.TickCount64 + 60_000;
    }

    static void Touch(string path, bool fromDownload = false, DateTime? firstSeen = null)
    {
        if (!Enabled) return;
        if (Environment.TickCount64 < _pausedUntil) return;
        if (IgnoreUntil.TryGetValue(path.TrimEnd('\\'), out long until) && Environment.TickCount64 < until) return;
        var now = DateTime.UtcNow;
        // A new path gets FirstSeen from the carried-over rename value, or from now. An existing
        // path only gets LastEvent refreshed, and FromDownload can switch on but never off.
        PendingFiles.AddOrUpdate(path, _ => new Pending { FirstSeen = firstSeen ?? now, LastEvent = now, FromDownload = fromDownload },
            (_, p) => { p.LastEvent = now; p.FromDownload |= fromDownload; return p; });
    }

    private static DateTime _startedAt = DateTime.MinValue;
    private static DateTime _lastSuggestDay = DateTime.MinValue;

    static void Tick()
    {
        var wm = _wm;
        if (wm == null) return;
        try
        {
            if (_startedAt == DateTime.MinValue) _startedAt = DateTime.Now;
            // 启动两分钟后，每天判断一次要不要顺手推荐示例规则。
            if ((DateTime.Now - _startedAt).TotalMinutes >= 2 && _lastSuggestDay != DateTime.Today)
            {
                _lastSuggestDay = DateTime.Today;
                UsageTracker.MaybeSuggest(wm);
            }

            // The rebuild runs here on the timer thread. Events lost between the error and the
            // rebind are not recovered.
            if (_needRebind)
            {
                _needRebind = false;
                BindWatcher();
            }

            // 空的「今日新增」不管开关如何都收掉（它只是个没东西的空盒子，留着又丑又占地方）。
            var inbox = FindInbox(wm);
            // The pending map must also be empty, so the inbox is not torn down just before
            // settled files would refill it. This runs before the Enabled check, so it also
            // happens with the feature off.
            if (inbox != null && inbox.Config.Items.Count == 0 && PendingFiles.IsEmpty)
                RemoveEmptyInbox(wm, inbox);

            // When the feature is off, everything tracked is dropped, so nothing stale is
            // collected if it is switched back on.
            if (!Enabled) { PendingFiles.Clear(); return; }

            CollectSettledFiles(wm);

            // Routing runs at most once per 60 seconds of local clock time.
            if ((DateTime.Now - _lastRouteCheck).TotalSeconds >= 60)
            {
                _lastRouteCheck = DateTime.Now;
                RouteYesterday(wm);
            }
        }
        catch (Exception) { }
    }

    /// <summary>「新建文本文档」这类系统默认的占位名。</summary>
    private static bool IsNewItemPlaceholder(string name)
    {
        // Only the file stem is tested, so both a Chinese and an English default name match. Only
        // the English prefix is compared case-insensitively.
        var stem = Path.GetFileNameWithoutExtension(name);
        return stem.StartsWith("新建", StringComparison.Ordinal)
            || stem.StartsWith("New ", StringComparison.OrdinalIgnoreCase);
    }

    static void CollectSettledFiles(WorkspaceManager wm)
    {
        if (PendingFiles.IsEmpty) return;
        var now = DateTime.UtcNow;
        var settled = new List<string>();
        // The set of already-boxed paths is built lazily, at most once per pass, and only when
        // some file reaches the final check.
        HashSet<string>? boxedTargets = null;

        // Loops over a snapshot, so entries can be removed during the loop while watcher threads
        // keep adding.
        foreach (var kv in PendingFiles.ToArray())
        {
            var path = kv.Key;
            var p = kv.Value;
            // Waits 10 seconds after the last watcher event; the entry stays pending until then.
            if ((now - p.LastEvent).TotalSeconds < 10) continue;

            var name = Path.GetFileName(path);
            try
            {
                bool isDir = Directory.Exists(path);
                // The item was deleted or renamed away between the event and the scan, so tracking
                // stops.
                if (!isDir && !File.Exists(path)) { PendingFiles.TryRemove(path, out _); continue; }

                var attr = File.GetAttributes(path);
                // Hidden or system items, desktop.ini and "~$" Office owner files are dropped for
                // good, not retried.
                if ((attr & (FileAttributes.Hidden | FileAttributes.System)) != 0 ||
                    name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("~$") ||
                    (!isDir && AutoJanitorEngine.IsInProgressFile(name)))
                { PendingFiles.TryRemove(path, out _); continue; }

                // 非下载来源（粘贴/移动）的老项目不动，只认刚产生的。文件夹整组移动也会保留原时间。
                if (!p.FromDownload)
                {
                    // Drops items created more than 2 minutes before they were first seen. For
                    // example, with FirstSeen at 12:00, a creation time of 11:59 passes and 11:50
                    // is dropped.
                    var created = isDir ? Directory.GetCreationTimeUtc(path) : File.GetCreationTimeUtc(path);
                    if (created < p.FirstSeen.AddMinutes(-2)) { PendingFiles.TryRemove(path, out _); continue; }
                }

                // 占位名（「新建文本文档.txt」这种）刚落桌面多半正在被改名，改完名马上会有 Renamed 跟上。
                // 所以占位名先在桌面上停两分钟再处理。
                if (IsNewItemPlaceholder(name) && (now - p.FirstSeen).TotalSeconds < 120) continue;

                // 静默判据：最后写入时间，文件夹等 2 分钟，文件等 QuietPeriod。
                var lastWrite = isDir ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);
                // Both sides are in UTC. A file last written at 12:00 is not collected before
                // 12:05, even if its events stopped earlier.
                if (now - lastWrite < (isDir ? TimeSpan.FromMinutes(2) : QuietPeriod)) continue;

                if (!isDir)
                {
                    // A zero-byte file with a same-named .part beside it is still being downloaded.
                    long size = new FileInfo(path).Length;
                    if (size == 0 && File.Exists(path + ".part")) continue;

                    // The size must match across two qualifying passes at least one tick apart.
                    // For example, the first pass sees 4096, stores it and skips; the next pass
                    // sees 4096 again and moves on.
                    if (size != p.LastSize)
                    {
                        // 记下长度，等下一次扫描再看一遍：大小没动过才算真的写完。
                        p.LastSize = size;
                        continue;
                    }

                    try
                    {
                        // Opening with FileShare.Read throws IOException while another process
                        // still holds write access, which leaves the file pending. Access denied
                        // drops it instead.
                        using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { PendingFiles.TryRemove(path, out _); continue; }
                }

                // 已经在盒子里的路径不再收进来。
                boxedTargets ??= wm.Tiles.SelectMany(t => t.Config.Items)
                    .Where(i => !string.IsNullOrEmpty(i.FilePath))
                    .Select(i => i.FilePath.TrimEnd('\\'))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // The entry is removed before the boxed check, so each tracked path is handled
                // once.
                PendingFiles.TryRemove(path, out _);
                if (boxedTargets.Contains(path.TrimEnd('\\')))
                {
                    // 已在盒子里的项目又出现在桌面上：把它隐藏。
                    if ((File.GetAttributes(path) & FileAttributes.Hidden) == 0)
                        try { DesktopIconManager.HideDesktopItem(path, out _); } catch { }
                    continue;
                }
                settled.Add(path);
            }
            catch
            {
                // Any other failure, such as the file vanishing mid-check, drops tracking rather
                // than retrying on every tick.
                PendingFiles.TryRemove(path, out _);
            }
        }

        // All settled paths are handed over in one batch, so the refresh and save happen once.
        if (settled.Count > 0) AddToInbox(wm, settled);
    }

    static void AddToInbox(WorkspaceManager wm, List<string> paths)
    {
        // This is the only place the inbox gets created, and only when there is something to put
        // in it.
        var inbox = EnsureInbox(wm);
        if (inbox == null) return;
        int added = 0;
        foreach (var path in paths)
        {
            try
            {
                // A failed cut is skipped, and the file stays on the desktop untracked.
                if (WorkspaceManager.TryCutFileToBox(inbox, path, out var dest, out _))
                {
                    inbox.AddFileItem(dest);
                    // 记下落盒时间，「第二天自动归类」就能按这个时间判断是不是昨天落下的。
                    var added_item = inbox.Config.Items.LastOrDefault(i =>
                        string.Equals(i.FilePath, dest.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
                    if (added_item != null) added_item.InboxedAt = DateTime.UtcNow;
                    added++;
                }
            }
            catch { }
        }

        // If nothing moved, an inbox that is still empty is removed again, so no empty box is left
        // behind.
        if (added == 0)
        {
            if (inbox.Config.Items.Count == 0) RemoveEmptyInbox(wm, inbox);
            return;
        }

        // The inbox is expanded, revealed and re-rendered so the new items are visible. Then one
        // desktop notification and one save follow.
        if (inbox.Config.IsCollapsed) inbox.ToggleCollapse();
        inbox.Reveal();
        inbox.Render();
        DesktopIconManager.NotifyDesktopChanged(null);
        wm.SaveState();

        // The flag is saved before the toast is shown, so the intro appears once. Its first button
        // turns the feature off through SetEnabled.
        if (!wm.Config.InboxIntroShown)
        {
            wm.Config.InboxIntroShown = true;
            wm.SaveState();
            UI.GeniusNoticeToast.Show("sparkle",
                "新文件先放在「今日新增」里",
                "今天随便用，明天自动归类到「桌面整理」。想留在桌面上，把它拖出来就行。",
                new[] {
                    new UI.GeniusNoticeToast.Action2("不要这个功能",
                        () => SetEnabled(false), false, true),
                    new UI.GeniusNoticeToast.Action2("知道了", () => { }, true, true) },
                0, null, "inbox_intro");
        }
    }

    /// <summary>只把程序生成的那种收件箱识别成「今日新增」。</summary>
    public static TileWindow? FindInbox(WorkspaceManager wm) =>
        wm.Tiles.FirstOrDefault(t => t.Config.Type == TileType.IconBox && t.Config.Role == InboxRole);

    /// <summary>没有就建一个。只在文件确实来了的时候才调。</summary>
    static TileWindow? EnsureInbox(WorkspaceManager wm)
    {
        var inbox = FindInbox(wm);
        if (inbox != null) return inbox;

        // New tile is identified by diffing the tile ids from before and after creation.
        var before = wm.Tiles.Select(t => t.Config.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        wm.CreateNewTile(TileType.IconBox, InboxTitle);
        inbox = wm.Tiles.FirstOrDefault(t => !before.Contains(t.Config.Id));
        if (inbox == null) return null;

        // Without this role FindInbox would not recognize the tile, and another inbox would be
        // created on the next batch.
        inbox.Config.Role = InboxRole;
        inbox.Config.Subtitle = "明天自动归类";
        inbox.Config.ShowCategoryBar = false;
        inbox.Config.ViewMode = TileViewMode.Grid;
        inbox.Config.BlurBackground = true;

        // Size in device-independent units. At Ui 1.5 this gives 504×354 pixels and 36 px of
        // padding. Config stores the unscaled values, while SetWindowPos receives pixels.
        const int dip = 336, dip_h = 236;
        float ui = inbox.Ui;
        int pw = (int)Math.Round(dip * ui), ph = (int)Math.Round(dip_h * ui);
        int pad = (int)Math.Round(24 * ui);
        var wa = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea
                 ?? new System.Drawing.Rectangle(0, 0, 1920, 1040);

        // 候选落点按优先级排：上次停下的位置 → 右侧 → 底部 → 左下 → 右上。
        // 挑第一个完整待在屏内、又不碰现有区块的；没有就取第一个在屏内的，再不行兜底钉右侧。
        var candidates = new List<Point>();
        // Negative saved coordinates mean no earlier position was remembered.
        if (wm.Config.InboxX >= 0 && wm.Config.InboxY >= 0)
            candidates.Add(new Point(wm.Config.InboxX, wm.Config.InboxY));
        // Right edge, vertically centred. For a 1920×1040 working area at scale 1.0, this is
        // (1560, 402).
        candidates.Add(new Point(wa.Right - pw - pad, wa.Top + (wa.Height - ph) / 2));
        candidates.Add(new Point(wa.Left + (wa.Width - pw) / 2, wa.Bottom - ph - pad));
        candidates.Add(new Point(wa.Left + (int)Math.Round(120 * ui), wa.Bottom - ph - pad));
        candidates.Add(new Point(wa.Right - pw - pad, wa.Top + (int)Math.Round(140 * ui)));

        // A spot counts as open only if the whole box fits inside one screen's working area.
        bool InOpenSpace(Point c) =>
            Screen.AllScreens.Any(sc => sc.WorkingArea.Contains(new Rectangle(c.X, c.Y, pw, ph)));

        // 挡路的盒子：可见、不在藏边或收纳里的
        static bool IsBlocking(TileWindow t) =>
            !t.Config.EdgeHidden && !t.Config.InNest && !t.IsHiddenByMode;

        var spot = candidates.FirstOrDefault(InOpenSpace);
        // If no candidate fits, FirstOrDefault returns Point.Empty. Unless (0,0) itself fits, the
        // right-middle point becomes the final fallback.
        if (spot == Point.Empty && !InOpenSpace(spot)) spot = new Point(wa.Right - pw - pad, wa.Top + (wa.Height - ph) / 2);

        // The first candidate that fits on screen and overlaps no visible tile other than the
        // inbox replaces the fallback.
        foreach (var c in candidates)
        {
            var r = new Rectangle(c.X, c.Y, pw, ph);
            if (InOpenSpace(c) && !wm.Tiles.Any(t => t != inbox && IsBlocking(t) && t.Bounds.IntersectsWith(r)))
            {
                spot = c;
                break;
            }
        }

        inbox.Config.X = spot.X; inbox.Config.Y = spot.Y;
        inbox.Config.Width = dip; inbox.Config.Height = dip_h;
        try
        {
            // Moves and sizes the window in pixels without changing its z-order or activating it.
            const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
            Win32.SetWindowPos(inbox.Hwnd, IntPtr.Zero, spot.X, spot.Y, pw, ph,
                SWP_NOZORDER | SWP_NOACTIVATE);
        }
        catch { }
        inbox.Render();
        wm.SaveState();
        return inbox;
    }

    static void RemoveEmptyInbox(WorkspaceManager wm, TileWindow inbox)
    {
        // Only an empty inbox is ever removed, so callers can call this without checking first.
        if (inbox.Config.Items.Count > 0) return;

        // 之前停下过一次，留条退路：想再开时它回哪儿去。
        // 藏边 / 被收进壳层时的位置不算，不能把「收起来的位置」记成「停下用的位置」。
        if (!inbox.Config.EdgeHidden && !inbox.Config.InNest)
        { wm.Config.InboxX = inbox.Config.X; wm.Config.InboxY = inbox.Config.Y; }
        wm.RemoveTileQuietly(inbox);
    }

    /// <summary>
    /// 第二天：按落盒时间把「今日新增」里昨天的文件归进主盒子。
    /// 没有落盒时间的旧文件在这一天顺手盖章，第二天再归类（免得把老东西一锅端）。
    /// </summary>
    static void RouteYesterday(WorkspaceManager wm)
    {
        var inbox = FindInbox(wm);
        if (inbox == null) return;
        if (inbox.Config.Items.Count == 0) { RemoveEmptyInbox(wm, inbox); return; }

        // 「第二天」按 5 点切，而不是纯日历天零点。
        var now = DateTime.Now;
        // At 03:00 on the 10th the boundary is 05:00 on the 9th; at 09:00 on the 10th it is 05:00
        // on the 10th.
        var boundary = now.Date.AddHours(5);
        if (now < boundary) boundary = boundary.AddDays(-1);

        bool changed = false;
        // Items without a timestamp are stamped now, so they stay in the inbox until after the
        // next boundary.
        foreach (var item in inbox.Config.Items.Where(i => !i.InboxedAt.HasValue))
        { item.InboxedAt = DateTime.UtcNow; changed = true; }
        if (changed) wm.SaveState();

        // The null-forgiving operator holds because the loop above stamped every item.
        var old = inbox.Config.Items.Where(i => i.InboxedAt!.Value.ToLocalTime() < boundary).ToList();
        if (old.Count == 0) return;

        RouteNow(wm, inbox, old, $"昨天的 {old.Count} 个新文件已归类");
    }

    /// <summary>把收件箱里的条目搬进主盒子并给完整回执。</summary>
    static void RouteNow(WorkspaceManager wm, TileWindow inbox, List<TileCustomItem> items, string headline)
    {
        var result = AutoJanitorEngine.MoveItemsIntoMainBox(wm, inbox, items, headline);
        // An inbox emptied by the move is removed. The result toast appears only if something was
        // routed.
        if (inbox.Config.Items.Count == 0) RemoveEmptyInbox(wm, inbox);
        if (result.RoutedCount > 0) { try { UI.TidyResultToast.Show(wm, result); } catch { } }
    }

    // ==================== 对外入口 ====================

    /// <summary>喵呜咪菜单：现在就把「今日新增」里的文件归好类（不等到明天）。</summary>
    public static void RouteAllNow()
    {
        var wm = _wm;
        if (wm == null) return;
        var inbox = FindInbox(wm);
        if (inbox == null || inbox.Config.Items.Count == 0)
        {
            UI.GeniusNoticeToast.Show("check", "「今日新增」是空的", "没有需要归类的文件", null, 3000, null, "inbox_route");
            return;
        }
        // Routes every item, whatever its InboxedAt value.
        RouteNow(wm, inbox, inbox.Config.Items.ToList(), $"「今日新增」的 {inbox.Config.Items.Count} 个文件已归类");
    }

    /// <summary>设置页开关：关掉时把已经搬进盒子的项目放回桌面，盒子本身拆掉。</summary>
    public static void SetEnabled(bool on)
    {
        var wm = _wm;
        if (wm == null) return;
        // The setting is saved first, and pending entries are cleared whether the feature is being
        // turned on or off.
        wm.Config.DesktopInboxEnabled = on;
        wm.SaveState();
        PendingFiles.Clear();

        if (!on)
        {
            var inbox = FindInbox(wm);
            if (inbox != null)
            {
                int n = inbox.Config.Items.Count;
                if (n > 0)
                {
                    // 放回后清掉条目：残留旧项会让下次整理把刚放回的文件又收走
                    WorkspaceManager.RestoreBoxItemsToDesktop(inbox, true);
                    inbox.Config.Items.Clear();
                    // Recomputes hidden flags after the restore, so the restored files show on the
                    // desktop.
                    wm.SyncAllBoxedItemsHiddenState();
                }
                // Runs after the items are cleared, so the emptiness guard lets the removal
                // through.
                RemoveEmptyInbox(wm, inbox);
                if (n > 0) UI.GeniusNoticeToast.Show("restore", "已关闭「今日新增」", $"里面的 {n} 个文件已放回桌面", null, 4000, null, "inbox_off");
            }
        }
    }

    /// <summary>用户手动把「今日新增」删掉：当作关闭开关处理。</summary>
    public static void OnInboxDeletedByUser()
    {
        // This only turns the feature off and clears pending entries; it does not restore items or
        // remove any tile.
        var wm = _wm;
        if (wm == null) return;
        wm.Config.DesktopInboxEnabled = false;
        wm.SaveState();
        PendingFiles.Clear();
        UI.GeniusNoticeToast.Show("close", "已关闭「今日新增」",
            "新文件会留在桌面上。想再打开，在设置中心的“桌面整理”里。", null, 6000, null, "inbox_off");
    }
}
