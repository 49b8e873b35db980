using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;


namespace VelteRix.Prototype.UI;

/// <summary>
/// 待办中心测试夹具：用文本命令驱动真实 UI。除 open/restore 外，命令只作用于以调试方式打开的待办中心窗口；
/// 改动数据的命令只针对带 [测试] 前缀的项。
/// </summary>
internal static class TodoCenterDebug
{
    /// <summary>
    /// Only titles starting with this exact text (ordinal comparison) count as test items; a title
    /// with a leading space before it does not.
    /// </summary>
    private const string Prefix = "[测试]";
    /// <summary>
    /// Cap on test items in the home tile, enforced by newtest and seed through TestCount rather
    /// than by the window.
    /// </summary>
    private const int MaxTestItems = 3;

    /// <summary>
    /// PostMessage queues the message for the window's thread and returns at once, so click and
    /// keytest log whether queuing succeeded, not how the window reacted.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    private static TodoCenterWindow Dbg() =>
        TodoCenterWindow.Current is { DebugMade: true } t ? t : null;

    /// <summary>
    /// Counts test items across the whole home tile, not just the rows the window shows; a null
    /// title counts as empty and never matches, and a missing home tile gives 0.
    /// </summary>
    private static int TestCount()
    {
        var home = NoteStore.HomeTile();
        return home == null
            ? 0
            : home.Config.Items.Count(i => (i.Title ?? "").StartsWith(Prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Handles a single command, where dir holds the log, snapshots and relative restore files.
    /// </summary>
    public static void Run(string cmd, string dir)
    {
        var log = Path.Combine(dir, "todocenter_debug.log");
        void Log(string s)
        {
            // Each line gets a local millisecond timestamp; a failed file write is ignored so
            // logging cannot abort the command, and the note store log still receives the line.
            try { File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\r\n"); } catch { }
            NoteStore.Log("todocenter " + s);
        }

        // The command splits at its first colon only, so keytest:main:Return gives action keytest
        // and argument main:Return; without a colon the argument is empty.
        try
        {
            // ---- 总控（不依赖已打开窗口）----
            var (action, arg) = cmd.Contains(':') ? (cmd[..cmd.IndexOf(':')], cmd[(cmd.IndexOf(':') + 1)..]) : (cmd, "");
            if (action == "open")
            {
                // Only an argument beginning with off is accepted, such as offdark or offlight; a
                // bare open is refused.
                if (!arg.StartsWith("off", StringComparison.Ordinal)) { Log("open refused: only offscreen debug open is allowed"); return; }
                if (TodoCenterWindow.Current != null) { Log("open refused: todo center already open (owner window)"); return; }
                var anchor = GeniusWidgetManager.Instance?.TodoWidgetForDebug?.Bounds is { IsEmpty: false } b
                    ? b
                    : new Rectangle(1500, 60, 340, 250);
                // A dark suffix forces dark, a light suffix forces light, and anything else leaves
                // NextDark null; it is set before OpenAt so the new window can read it.
                TodoCenterWindow.NextDark = arg.EndsWith("dark", StringComparison.Ordinal) ? true
                    : arg.EndsWith("light", StringComparison.Ordinal) ? false : null;
                var tc = TodoCenterWindow.OpenAt(anchor, true, false);
                // Dbg checks this mark for every later command, so without it the window just
                // opened could not be driven.
                tc.DebugMade = true;
                tc.DebugNoAutoClose(true);
                Log($"open offscreen {arg} anchor={anchor} {tc.DebugInfo()}");
                return;
            }
            if (action == "restore")
            {
                var home = NoteStore.HomeTile();
                if (home == null) { Log("restore: no home"); return; }
                // A relative name is resolved against dir; the file must hold a JSON array of
                // items, and a JSON null becomes an empty list.
                var fp = Path.IsPathRooted(arg) ? arg : Path.Combine(dir, arg);
                var items = JsonSerializer.Deserialize<List<TileCustomItem>>(File.ReadAllText(fp)) ?? new();
                var added = 0;
                foreach (var it in items)
                {
                    // Items without an Id, or whose Id already exists, are skipped, so replaying
                    // the same file a second time adds nothing.
                    if (string.IsNullOrEmpty(it.Id) || home.Config.Items.Any(x => x.Id == it.Id)) { continue; }
                    home.Config.Items.Add(it);
                    added++;
                    Log($"restore item {it.Id} {it.Title}");
                }
                // 落盘后让已打开的待办中心同步刷新一次
                WorkspaceManager.Current?.SaveState();
                // The refresh goes to any current window, debug-made or not, and its errors are
                // swallowed because saving has already happened.
                try { TodoCenterWindow.Current?.DebugRefresh(); } catch { }
                Log($"restore added={added} total={home.Config.Items.Count}");
                return;
            }

            var w = Dbg();
            if (w == null) { Log($"refused {action}: no debug window (owner window or none open)"); return; }
            // Numeric arguments parse with the invariant culture, so 1.5 reads the same under any
            // system locale.
            var cult = System.Globalization.CultureInfo.InvariantCulture;

            switch (action)
            {
                case "info":
                    Log(w.DebugInfo());
                    break;
                case "shot":
                {
                    using var bmp = w.DebugBitmap();
                    // The argument becomes part of the file name: shot:a writes
                    // snapshot_todo_center_a.png in dir, replacing an earlier file of that name.
                    var path = Path.Combine(dir, "snapshot_todo_center_" + arg + ".png");
                    bmp.Save(path, ImageFormat.Png);
                    Log("shot " + path + " " + w.DebugInfo());
                    break;
                }
                case "newtest":
                    // Checks the proposed title itself, since no item exists yet to look up.
                    if (!arg.StartsWith(Prefix, StringComparison.Ordinal)) { Log("newtest refused: title must start with [测试]"); break; }
                    if (TestCount() >= MaxTestItems) { Log("newtest refused: test item limit"); break; }
                    w.DebugNew(arg, false);
                    Log($"newtest '{arg}' {w.DebugInfo()}");
                    break;
                case "toggle":
                    // IsTest looks the item up by id, so the argument here is an item id, not a
                    // title.
                    if (!IsTest(arg)) { Log("toggle refused: not a test item"); break; }
                    w.DebugToggle(arg);
                    Log("toggle " + arg);
                    break;
                case "delete":
                    if (!IsTest(arg)) { Log("delete refused: not a test item"); break; }
                    w.DebugDelete(arg);
                    Log("delete " + arg);
                    break;
                case "close":
                    w.Close();
                    Log("close");
                    break;
                case "hit":
                {
                    // Expects x,y such as hit:120,48; a missing or non-numeric part throws and is
                    // logged by the outer catch.
                    var p = arg.Split(',');
                    Log(w.DebugHitInfo(int.Parse(p[0], cult), int.Parse(p[1], cult)));
                    break;
                }
                case "click":
                {
                    // 与用户一致：左键按下/松开两条消息
                    var p = arg.Split(',');
                    int x = int.Parse(p[0], cult), y = int.Parse(p[1], cult);
                    // Packs coordinates the way Win32 mouse messages expect, y in the high word
                    // and x in the low 16 bits: x=120, y=48 gives 48*65536+120 = 3145848.
                    nint lp = (y << 16) | (x & 0xFFFF);
                    Log("click pre " + w.DebugHitInfo(x, y));
                    // A wParam of 1 is MK_LBUTTON, marking the left button as held during the
                    // press; the release passes 0.
                    var d1 = PostMessage(w.Handle, 0x0201, (nint)1, lp);     // WM_LBUTTONDOWN
                    var d2 = PostMessage(w.Handle, 0x0202, 0, lp);           // WM_LBUTTONUP
                    Log($"click posted down={d1} up={d2}");
                    break;
                }
                case "search":
                    w.DebugSearch(arg);
                    Log($"search '{arg}' {w.DebugInfo()}");
                    break;
                case "smart":
                    w.DebugSetSmart(arg, "");
                    Log($"smart {arg} {w.DebugInfo()}");
                    break;
                case "cat":
                    w.DebugSetSmart("category", arg);
                    Log($"cat {arg} {w.DebugInfo()}");
                    break;
                case "color":
                {
                    // Splits on a space, so color:<id> <color> needs both parts and the id must be
                    // a test item.
                    var p = arg.Split(' ');
                    if (p.Length < 2 || !IsTest(p[0])) { Log("color refused: not a test item"); break; }
                    w.DebugColor(p[0], p[1]);
                    Log($"color {p[0]} {p[1]}");
                    break;
                }
                case "newcat":
                    w.DebugCategory(arg);
                    Log($"newcat {arg} {w.DebugInfo()}");
                    break;
                case "scroll":
                    w.DebugScroll(double.Parse(arg, cult));
                    Log($"scroll {arg}");
                    break;
                case "resize":
                {
                    var p = arg.Split(',');
                    w.DebugResize(double.Parse(p[0], cult), double.Parse(p[1], cult));
                    Log($"resize {arg} {w.DebugInfo()}");
                    break;
                }
                case "seed":
                {
                    // 只补种到测试项上限，不碰用户原数据
                    var home = NoteStore.HomeTile();
                    if (home == null) { Log("seed: no home"); break; }
                    // Adds only the room left under the cap: with one test item present, seed:5
                    // adds min(2,5)=2, and a full cap leaves n at zero or below so the loop adds
                    // nothing.
                    var n = Math.Min(MaxTestItems - TestCount(), int.Parse(arg, cult));
                    var today = DateTime.Today;
                    for (var i = 0; i < n; i++)
                    {
                        // Item 0 gets a reminder at 16:30 today, item 1 at 21:00 yesterday, and
                        // the rest none; ReminderEnabled follows whether a time was set.
                        DateTime? rem = i == 0 ? today.AddHours(16.5) : (i == 1 ? today.AddHours(-3) : null);
                        home.Config.Items.Add(new TileCustomItem
                        {
                            Id = "tc" + Guid.NewGuid().ToString("N"),
                            Title = $"{Prefix} 测试待办 {i}",
                            CreatedAt = DateTime.UtcNow.AddMinutes(-i),
                            Tag = i == 0 ? "工作" : "今日要事",
                            PriorityColor = "#00DCA0",
                            ReminderTime = rem,
                            ReminderEnabled = rem.HasValue
                        });
                    }
                    // Items go straight into the config, so the state is saved and the window
                    // refreshed explicitly to show them.
                    WorkspaceManager.Current?.SaveState();
                    w.DebugRefresh();
                    Log($"seed {n} test items; total={home.Config.Items.Count}");
                    break;
                }
                case "cleanup":
                {
                    // 只删带 [测试] 前缀的项，用户数据绝不动
                    var home = NoteStore.HomeTile();
                    if (home == null) { Log("cleanup: no home"); break; }
                    // Matches are copied to a list first, because removing from Items while
                    // enumerating a query over it would break the enumeration.
                    var victims = home.Config.Items.Where(i => (i.Title ?? "").StartsWith(Prefix, StringComparison.Ordinal)).ToList();
                    foreach (var v in victims)
                    {
                        NoteStore.OnTodoRemoved(v.Id);
                        home.Config.Items.Remove(v);
                    }
                    WorkspaceManager.Current?.SaveState();
                    w.DebugRefresh();
                    Log($"cleanup removed={victims.Count} total={home.Config.Items.Count}");
                    break;
                }
                case "undo":
                    w.DebugUndo();
                    Log("undo " + w.DebugInfo());
                    break;
                case "sort":
                    w.DebugSort(int.Parse(arg, cult));
                    Log("sort " + arg);
                    break;
                case "overlay":
                    w.DebugOverlay(arg == "search");
                    Log($"overlay {arg} {w.DebugInfo()}");
                    break;
                case "select":
                    w.DebugSelect(arg);
                    break;
                case "card":
                    Log(w.DebugCardCmd(arg));
                    break;
                case "setnew":
                    w.DebugSetNewText(arg);
                    Log($"setnew '{arg}'");
                    break;
                case "collapse":
                    w.DebugCollapse();
                    Log("collapse");
                    break;
                case "open_row":
                    w.DebugOpen(arg);
                    Log("open_row " + arg);
                    break;
                case "keytest":
                {
                    // keytest:target:Key —— target=main 走主窗口句柄，其余走搜索覆盖层句柄
                    var a = arg.Split(':');
                    if (a.Length != 2) { Log("keytest bad arg " + arg); break; }
                    // Any target other than main uses the search overlay's handle; a zero handle
                    // means there is nothing to post to and is refused below.
                    nint h = a[0] == "main" ? w.Handle : w.DebugOverlayHandle;
                    if (h == 0) { Log("keytest: no target " + a[0]); break; }
                    // Maps key names to Win32 virtual-key codes; an unknown name becomes 0 and is
                    // still posted.
                    nint key = a[1] switch { "Return" => 13, "Delete" => 46, "Escape" => 27, "Down" => 40, "Up" => 38, "Space" => 32, "Tab" => 9, _ => 0 };
                    // An lParam of 1 sets a repeat count of one with all other key flags clear.
                    var ok = PostMessage(h, 0x0100, key, 1);    // WM_KEYDOWN
                    Log($"keytest {arg} posted={ok}");
                    break;
                }
                case "clicktrace":
                    // Any argument other than on turns the trace off; the flag is static on the
                    // window class.
                    TodoCenterWindow.ClickTrace = arg == "on";
                    Log("clicktrace " + (TodoCenterWindow.ClickTrace ? "on" : "off"));
                    break;
                case "hoverperf":
                    Log(w.DebugHoverPerf(int.Parse(arg, cult)));
                    break;

                case "perf":
                {
                    // Times n synchronous renders and logs the mean: perf:50 taking 100 ms in
                    // total logs avgMs=2.00.
                    int n = int.Parse(arg, cult), g = 0;
                    var sw = Stopwatch.StartNew();
                    while (g < n) { w.DebugRenderOnce(); g++; }
                    Log($"perf render n={n} avgMs={sw.Elapsed.TotalMilliseconds / n:0.00}");
                    break;
                }
                default:
                    Log("unknown " + cmd);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Logs the exception type, the message and the first six stack lines on one line, so a
            // malformed argument never escapes to the caller.
            Log($"ERROR {cmd} {ex.GetType().Name}: {ex.Message} @ {string.Join(" | ", (ex.StackTrace ?? "").Split('\n').Take(6).Select(s => s.Trim()))}");
        }
    }

    private static bool IsTest(string id)
    {
        // Returns false both for unknown ids and for items whose title lacks the prefix.
        var it = NoteStore.FindItem(id);
        return it != null && (it.Title ?? "").StartsWith(Prefix, StringComparison.Ordinal);
    }
}
